// Small working replacement of KydlCore's UI panel (where its windows are shown), not the real library.
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    // The panel the kit's windows are shown on (made on first use); it also drives the hub's refresh.
    internal sealed partial class KyPanel : MonoBehaviour
    {
        static UIDocument _doc;

        internal static VisualElement Root
        {
            get
            {
                if (_doc == null)
                {
                    var go = new GameObject("KydlCore.Ui");
                    DontDestroyOnLoad(go);
                    go.AddComponent<KyPanel>();
                    _doc = go.AddComponent<UIDocument>();
                    _doc.panelSettings = UiKit.Settings;
                }
                return _doc.rootVisualElement;
            }
        }

        void Update() => Features.Hub.Contracts.KyHub.Tick();
    }
}
