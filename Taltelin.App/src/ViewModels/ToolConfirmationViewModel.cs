using System.Collections.Generic;

namespace Taltelin.App.ViewModels
{
    /// <summary>
    /// View model for confirming a heavy tool action.
    /// </summary>
    public sealed record ToolConfirmationViewModel(
        string Title,
        string Message,
        string Explanation,
        string ConfirmLabel,
        bool CanConfirm,
        IReadOnlyList<MessageDetail> Details)
    {
        /// <summary>
        /// Details must not be null here; an empty list gives false.
        /// </summary>
        public bool HasDetails => Details.Count > 0;
    }
}
