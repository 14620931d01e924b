// Stand-in for Unity's UI Toolkit VisualElement (a real element tree, events and a scheduler kept as data; no layout, no drawing), not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public partial class VisualElement
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private readonly List<(Type type, TrickleDown phase, Action<EventBase> run)> m_callbacks = new();
        private readonly HashSet<string> m_classes = new HashSet<string>();
        internal bool m_panelRoot;

        public string name;
        public PickingMode pickingMode;
        public Rect contentRect;
        public readonly InlineStyle style = new InlineStyle();
        public readonly Scheduler schedule = new Scheduler();

        public VisualElement parent { get; private set; }
        internal bool onPanel => m_panelRoot || parent != null && parent.onPanel;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.m_children.Count;
        public VisualElement this[int index] => contentContainer.m_children[index];

        public void Add(VisualElement child) => Insert(childCount, child);

        /// <summary>
        /// A null child is silently ignored here, whereas Unity throws. An index past the end is
        /// clamped to the end in InsertChild.
        /// </summary>
        public void Insert(int index, VisualElement child)
        {
            if (contentContainer != this) contentContainer.Insert(index, child);
            else if (child != null) InsertChild(index, child);
        }

        internal void InsertChild(int index, VisualElement child)
        {
            if (child.parent == this && m_children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            m_children.Insert(Math.Min(Math.Max(index, 0), m_children.Count), child);
            child.parent = this;
        }

        public void Clear()
        {
            foreach (var c in contentContainer.m_children.ToArray()) c.RemoveFromHierarchy();
        }

        // Leaving a panel sends DetachFromPanelEvent to the element and everything under it.
        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            bool attached = onPanel;
            parent.m_children.Remove(this);
            parent = null;
            if (attached) foreach (var e in SelfAndDescendants().ToArray()) e.SendEvent(new DetachFromPanelEvent());
        }

        private IEnumerable<VisualElement> SelfAndDescendants() =>
            new[] { this }.Concat(m_children.SelectMany(c => c.SelfAndDescendants()));

        public T Q<T>(string name = null, string className = null) where T : VisualElement =>
            SelfAndDescendants().OfType<T>().FirstOrDefault(e => (name == null || e.name == name) && (className == null || e.m_classes.Contains(className)));

        public void AddToClassList(string className) => m_classes.Add(className);

        public void MarkDirtyRepaint() { }

        /// <summary>
        /// Every call adds an entry, so registering the same callback twice makes it run twice.
        /// Unity does not register a duplicate.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new() =>
            m_callbacks.Add((typeof(T), useTrickleDown, e => callback((T)e)));

        // Dispatch as the engine does: trickle down from the root to the target, then bubble back up if the event bubbles.
        public void SendEvent(EventBase e)
        {
            var path = new List<VisualElement>();
            for (var p = parent; p != null; p = p.parent) path.Insert(0, p);
            foreach (var p in path) if (!p.Invoke(e, TrickleDown.TrickleDown)) return;
            if (!Invoke(e, TrickleDown.TrickleDown) || !Invoke(e, TrickleDown.NoTrickleDown) || !e.bubbles) return;
            for (int i = path.Count - 1; i >= 0; i--) if (!path[i].Invoke(e, TrickleDown.NoTrickleDown)) return;
        }

        private bool Invoke(EventBase e, TrickleDown phase)
        {
            foreach (var c in m_callbacks.ToArray())
                if (c.type == e.GetType() && c.phase == phase) c.run(e);
            return !e.isPropagationStopped;
        }
    }

    // Scheduled work is kept as data; nothing runs it.
    public sealed partial class Scheduler
    {
        public readonly List<ScheduledItem> items = new List<ScheduledItem>();

        public ScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem { action = timerUpdateEvent };
            items.Add(item);
            return item;
        }
    }

    public sealed partial class ScheduledItem
    {
        public Action action;
        public long interval;

        public ScheduledItem Every(long intervalMs)
        {
            interval = intervalMs;
            return this;
        }
    }
}
