/*
 * Confirm dialog view: it shows a request, raises Accepted or Rejected, and can disable
 * interaction.
 */
using System;

namespace Raid.UI.Confirm
{
    public interface IUiConfirmDialogView
    {
        event Action Accepted;

        event Action Rejected;

        void Show(UiConfirmRequest request);

        void Hide();

        void SetInteractionEnabled(bool isEnabled);
    }
}
