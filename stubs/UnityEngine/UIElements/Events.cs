// Stand-in for Unity's UI Toolkit events (plain data sent through VisualElement.SendEvent), not the real engine.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    public abstract partial class EventBase
    {
        internal bool isPropagationStopped;
        internal virtual bool bubbles => true;

        public void StopPropagation() => isPropagationStopped = true;
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract partial class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button, pointerId;
        public Vector3 position;
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed partial class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId;
    }

    public sealed partial class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta;
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed partial class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool bubbles => false;
    }

    // One capturing element per pointer; losing the capture sends PointerCaptureOutEvent to it.
    public static partial class PointerCaptureHelper
    {
        private static readonly System.Collections.Generic.Dictionary<int, VisualElement> s_captures = new();

        /// <summary>
        /// Only PointerCaptureOutEvent is sent, to the previous holder, even when the same handler
        /// captures again. Unity also sends a PointerCaptureEvent to the new holder.
        /// </summary>
        public static void CapturePointer(VisualElement handler, int pointerId)
        {
            ReleasePointer(pointerId);
            s_captures[pointerId] = handler;
        }

        public static bool HasPointerCapture(VisualElement handler, int pointerId) =>
            s_captures.TryGetValue(pointerId, out var h) && h == handler;

        public static void ReleasePointer(VisualElement handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) ReleasePointer(pointerId);
        }

        private static void ReleasePointer(int pointerId)
        {
            if (!s_captures.TryGetValue(pointerId, out var h)) return;
            s_captures.Remove(pointerId);
            h.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }
}
