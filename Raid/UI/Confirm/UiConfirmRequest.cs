/*
 * Immutable input for one confirm dialog. The constructor rejects a null, empty or whitespace
 * message or button text and trims every string, so "  Delete  " becomes "Delete"; a null title
 * becomes an empty string.
 */
using System;

namespace Raid.UI.Confirm
{
    /// <summary>
    /// Immutable-запрос UI-only диалога подтверждения.
    /// </summary>
    public readonly struct UiConfirmRequest
    {
        public UiConfirmRequest(
            string title,
            string message,
            string acceptText,
            string rejectText,
            bool isDestructive)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentException("Сообщение Confirm Dialog не может быть пустым.", nameof(message));
            }

            if (string.IsNullOrWhiteSpace(acceptText))
            {
                throw new ArgumentException(
                    "Текст положительной кнопки не может быть пустым.",
                    nameof(acceptText));
            }

            if (string.IsNullOrWhiteSpace(rejectText))
            {
                throw new ArgumentException(
                    "Текст отрицательной кнопки не может быть пустым.",
                    nameof(rejectText));
            }

            // A whitespace-only title trims to an empty string, which the dialog view treats as no
            // title.
            Title = title?.Trim() ?? string.Empty;
            Message = message.Trim();
            AcceptText = acceptText.Trim();
            RejectText = rejectText.Trim();
            IsDestructive = isDestructive;
        }

        /// <summary>
        /// Заголовок может быть пустым, тогда Confirm Dialog скрывает соответствующий UXML-label.
        /// </summary>
        public string Title { get; }

        public string Message { get; }

        public string AcceptText { get; }

        public string RejectText { get; }

        public bool IsDestructive { get; }

        /// <summary>
        /// True for any constructed value and false for default(UiConfirmRequest), whose strings
        /// are null. The view and service use it to tell an unset request apart.
        /// </summary>
        public bool IsInitialized =>
            !string.IsNullOrWhiteSpace(Message)
            && !string.IsNullOrWhiteSpace(AcceptText)
            && !string.IsNullOrWhiteSpace(RejectText);
    }
}
