// Stand-in for a UI Toolkit panel (IPanel) and RuntimePanelUtils: the panel owns the root of the tree
// a PanelRenderer shows, runs the scheduled items of its elements on update, and maps screen points
// (origin bottom-left) to panel points (origin top-left) at a scale of one.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement visualTree)
        {
            this.visualTree = visualTree;
            visualTree._ownPanel = this;
        }

        public VisualElement visualTree { get; }

        public void Update()
        {
            var items = new List<ScheduledItem>();
            Collect(visualTree, items);
            foreach (ScheduledItem item in items)
            {
                if (item.element.panel == this)
                {
                    item.Tick();
                }
            }
        }

        private static void Collect(VisualElement element, List<ScheduledItem> items)
        {
            if (element.Scheduler != null)
            {
                items.AddRange(element.Scheduler.Items);
            }

            foreach (VisualElement child in element.ChildList.ToArray())
            {
                Collect(child, items);
            }
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            return new Vector2(screenPosition.x, Screen.height - screenPosition.y);
        }
    }
}
