// Stand-in for Unity's UI Toolkit controls and panel settings (data holders; interaction is a plain field or value), not the real engine.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.UIElements
{
    public partial class TextElement : VisualElement
    {
        public string text = "";
    }

    public partial class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    // clicked is a plain delegate field: whoever presses the button invokes it.
    public partial class Button : TextElement
    {
        public Action clicked;

        public Button(Action clickEvent) { clicked = clickEvent; }
    }

    // The content goes into an inner container, as in the engine.
    public partial class ScrollView : VisualElement
    {
        private readonly VisualElement m_content = new VisualElement { name = "unity-content-container" };

        public ScrollView() { InsertChild(0, m_content); }
        public override VisualElement contentContainer => m_content;
    }

    // A field keeps its value; setting value sends ChangeEvent<T> to the field when it changes.
    public abstract partial class BaseField<T> : VisualElement
    {
        private T m_value;

        public string label;

        protected BaseField(string label) { this.label = label; }

        public virtual T value
        {
            get => m_value;
            set
            {
                T old = m_value;
                SetValueWithoutNotify(value);
                if (!Equals(old, m_value)) SendEvent(new ChangeEvent<T> { newValue = m_value });
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => m_value = newValue;
    }

    public sealed partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue;
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static void RegisterValueChangedCallback<T>(this BaseField<T> field, EventCallback<ChangeEvent<T>> callback) =>
            field.RegisterCallback(callback);
    }

    public partial class TextField : BaseField<string>
    {
        public int maxLength = -1;

        public TextField(string label = null) : base(label) { SetValueWithoutNotify(""); }

        public override void SetValueWithoutNotify(string newValue) =>
            base.SetValueWithoutNotify(maxLength >= 0 && newValue != null && newValue.Length > maxLength ? newValue.Substring(0, maxLength) : newValue);
    }

    public partial class Toggle : BaseField<bool>
    {
        public Toggle(string label = null) : base(label) { }
    }

    // The value stays between lowValue and highValue.
    public partial class Slider : BaseField<float>
    {
        public float lowValue, highValue;

        public Slider(float start, float end) : base(null) { lowValue = start; highValue = end; }

        public override void SetValueWithoutNotify(float newValue) =>
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
    }

    public partial class Image : VisualElement
    {
        public Texture image;
        public ScaleMode scaleMode = ScaleMode.ScaleToFit;
    }

    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public partial class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution = new Vector2Int(1200, 800);
        public RenderTexture targetTexture;
    }

    // Shows a tree on a panel: elements under rootVisualElement are attached; removing them sends DetachFromPanelEvent.
    public partial class UIDocument : MonoBehaviour
    {
        private VisualElement m_root;

        public PanelSettings panelSettings;

        public VisualElement rootVisualElement => m_root ??= new VisualElement { name = gameObject.name + "-container", m_panelRoot = true };
    }
}
