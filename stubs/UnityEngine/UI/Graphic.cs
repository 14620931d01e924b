// Stand-in for Unity's uGUI Graphic (colour and rect transform as data, nothing drawn), not the real engine.
namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        // A UI graphic lives on a RectTransform; the GameObject gets one on first use.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
}
