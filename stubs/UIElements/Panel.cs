// Stand-in for a UI Toolkit panel (IPanel) and RuntimePanelUtils: the panel owns the root of the tree
// a PanelRenderer shows, runs the scheduled items of its elements on update, and maps screen points
// (origin bottom-left) to panel points (origin top-left) at a scale of one.
using System.Linq;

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
            ScheduledItem[] items = visualTree.Query<VisualElement>().ToList()
                .Where(element => element.Scheduler != null)
                .SelectMany(element => element.Scheduler.Items)
                .ToArray();
            foreach (ScheduledItem item in items)
            {
                if (item.element.panel == this)
                {
                    item.Tick();
                }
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
