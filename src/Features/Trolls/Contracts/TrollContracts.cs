using System;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Contracts
{
    /// <summary>Who a troll is: its registry id, its shown name and its owner's player id.</summary>
    internal interface ITrollIdentity
    {
        string Id { get; }
        string Name { get; }
        long OwnerId { get; }
    }

    /// <summary>Whether the troll's network view is valid and this client owns it (only the owner steers it).</summary>
    internal interface ITrollOwnership
    {
        bool IsValid { get; }
        bool IsOwner { get; }
    }

    /// <summary>Moving the troll towards a point, turning it and stopping it.</summary>
    internal interface ITrollMovement
    {
        bool MoveTo(float dt, Vector3 destination, float arriveMetres, bool running);
        void LookAt(Vector3 point);
        bool IsLookingAt(Vector3 point, float maxDegrees);
        void Stop();
    }

    /// <summary>The troll's fighting state and one swing at a target (low = a vertical swing).</summary>
    internal interface ITrollCombat
    {
        bool InAttack { get; }
        bool IsStaggering { get; }
        bool IsDead { get; }
        bool SwingAt(GameObject target, bool low);
    }

    /// <summary>The troll's backpack: full, or with room for more.</summary>
    internal interface ITrollInventory
    {
        bool IsFull { get; }
        bool HasSpace { get; }
    }

    /// <summary>Whether a troll is ridden right now; the riding feature sets Ridden while it runs (null: nobody rides).</summary>
    internal static class TrollRiding
    {
        internal static Func<Character, bool> Ridden { get; set; }

        internal static bool Is(Character troll) => troll != null && Ridden != null && Ridden(troll);
    }
}
