// Stand-in for the game's interaction interfaces (Hoverable, Interactable, IDoodadController; Valheim), not the real ones.
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    void OnUseStop(Player player);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
