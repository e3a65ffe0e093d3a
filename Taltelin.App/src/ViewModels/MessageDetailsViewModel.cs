/*
 * Holds a titled list of location and reason pairs for a message dialog, with an optional notice,
 * a Dutch count label and a plain-text copy of everything.
 */
namespace Taltelin.App.ViewModels;

public sealed record MessageDetail(string Location, string Reason);

public sealed class MessageDetailsViewModel
{
    public MessageDetailsViewModel(string title, string description, IEnumerable<MessageDetail> items, string? notice = null)
    {
        Title = title;
        Description = description;
        Notice = notice;
        // Enumerates the source once and keeps its own array, so later changes to the passed
        // sequence don't show.
        Items = items.ToArray();
    }

    public string Title { get; }
    public string Description { get; }
    public string? Notice { get; }
    public bool HasNotice => !string.IsNullOrWhiteSpace(Notice);
    public IReadOnlyList<MessageDetail> Items { get; }
    /// <summary>
    /// For example, 1 gives "1 melding" and 1500 gives "1.500 meldingen".
    /// </summary>
    public string CountLabel => PhotoCountText.Number(Items.Count) + " " + (Items.Count == 1 ? "melding" : "meldingen");
    /// <summary>
    /// Layout: title, description, the notice line only when it has text, a blank line, then each
    /// item as location over reason, with items separated by blank lines.
    /// </summary>
    public string CopyText => Title + Environment.NewLine + Description + Environment.NewLine
        + (HasNotice ? Notice + Environment.NewLine : "") + Environment.NewLine
        + string.Join(Environment.NewLine + Environment.NewLine, Items.Select(item => item.Location + Environment.NewLine + item.Reason));
}
