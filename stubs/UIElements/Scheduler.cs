// Stand-in for the UI Toolkit scheduler: VisualElement.schedule hands out items that the element's
// panel runs once, on its update (each frame of its PanelRenderer), after their delay in milliseconds
// of unscaled time, while the element is in the panel; a paused item does not run.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);

        void ExecuteLater(long delayMs);

        void Pause();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action action);
    }

    internal sealed class VisualElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement _owner;

        public VisualElementScheduler(VisualElement owner)
        {
            _owner = owner;
        }

        internal List<ScheduledItem> Items { get; } = new List<ScheduledItem>();

        public IVisualElementScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem(this, _owner, action);
            Items.Add(item);
            return item;
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly VisualElementScheduler _scheduler;
        private readonly Action _action;
        private long _delayMs;
        private double _startedAt;
        private bool _isActive = true;

        public ScheduledItem(VisualElementScheduler scheduler, VisualElement element, Action action)
        {
            _scheduler = scheduler;
            this.element = element;
            _action = action;
            _startedAt = Now;
        }

        public VisualElement element { get; }

        private static double Now => Time.unscaledTime * 1000.0;

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delayMs = delayMs;
            return this;
        }

        public void ExecuteLater(long delayMs)
        {
            _delayMs = delayMs;
            _startedAt = Now;
            _isActive = true;
            if (!_scheduler.Items.Contains(this))
            {
                _scheduler.Items.Add(this);
            }
        }

        public void Pause()
        {
            _isActive = false;
        }

        /// <summary>Runs the action once its delay has passed; a run item leaves the schedule until ExecuteLater.</summary>
        internal void Tick()
        {
            if (!_isActive || Now - _startedAt < _delayMs)
            {
                return;
            }

            _isActive = false;
            _scheduler.Items.Remove(this);
            _action();
        }
    }
}
