/*
 * Initializes the global UI button feedback service when the container starts. There is no guard,
 * state or teardown here.
 */
using System;
using Raid.UI.Feedback;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует глобальный UI button feedback при старте контейнера.
    /// </summary>
    public sealed class UiButtonFeedbackStartup : IStartable
    {
        private readonly UiButtonFeedbackService _feedbackService;

        public UiButtonFeedbackStartup(UiButtonFeedbackService feedbackService)
        {
            _feedbackService = feedbackService ??
                throw new ArgumentNullException(nameof(feedbackService));
        }

        public void Start()
        {
            _feedbackService.Initialize();
        }
    }
}
