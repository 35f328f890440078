// Stand-in for UnityEngine.UIElements.VisualElement: a node of the UI Toolkit element tree with its
// name, classes, children, inline style (kept as data), enabled state, scheduler and event callbacks.
// No layout and no drawing: the resolved style reads the inline style back, bounds come from it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position = 0,
        Ignore = 1
    }

    public class VisualElement : CallbackEventHandler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private bool _enabledSelf = true;
        private VisualElementScheduler _scheduler;
        private VisualElementStyleSheetSet _styleSheets;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; } = string.Empty;

        public PickingMode pickingMode { get; set; }

        public IStyle style { get; }

        public IResolvedStyle resolvedStyle { get; }

        public VisualElement parent { get; private set; }

        public IPanel panel => Root()._ownPanel;

        internal Panel _ownPanel;

        public bool visible
        {
            get => style.visibility.value == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledSelf => _enabledSelf;

        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);

        public IVisualElementScheduler schedule => _scheduler ??= new VisualElementScheduler(this);

        public VisualElementStyleSheetSet styleSheets => _styleSheets ??= new VisualElementStyleSheetSet();

        /// <summary>Nothing is drawn: the callback is kept but never invoked.</summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public Rect contentRect => new Rect(0f, 0f, resolvedStyle.width, resolvedStyle.height);

        public Rect worldBound
        {
            get
            {
                var local = new Rect(style.left.value.value, style.top.value.value, resolvedStyle.width, resolvedStyle.height);
                if (parent == null)
                {
                    return local;
                }

                Rect parentBound = parent.worldBound;
                return new Rect(parentBound.x + local.x, parentBound.y + local.y, local.width, local.height);
            }
        }

        internal List<VisualElement> ChildList => _children;

        internal VisualElementScheduler Scheduler => _scheduler;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            _children.Add(child);
            child.parent = this;
        }

        public void Clear()
        {
            foreach (VisualElement child in _children)
            {
                child.parent = null;
            }

            _children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public IEnumerable<VisualElement> Children()
        {
            return _children.ToArray();
        }

        public void BringToFront()
        {
            parent?.Add(this);
        }

        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            _classes.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string className)
        {
            return _classes.Contains(className);
        }

        public void SetEnabled(bool value)
        {
            // Unity's SetEnabled also updates the disabled pseudo-state and the unity-disabled
            // class down the hierarchy; this stub only stores the flag, so style sheets and
            // ClassListContains never see the element as disabled.
            _enabledSelf = value;
        }

        /// <summary>
        /// Unity queues a repaint that calls generateVisualContent; this stub has an empty body, so
        /// nothing is redrawn.
        /// </summary>
        public void MarkDirtyRepaint()
        {
        }

        internal VisualElement Root()
        {
            VisualElement element = this;
            while (element.parent != null)
            {
                element = element.parent;
            }

            return element;
        }

        internal override CallbackEventHandler ParentHandler => parent;

        internal override bool CanReceive(EventBase evt)
        {
            return enabledInHierarchy || !evt.NeedsEnabledTarget;
        }
    }
}
