/*
 * Supplies the view-model plumbing: a property-change base class, two asynchronous commands, and
 * small row and option types that views bind to. Setters built on ObservableObject raise
 * PropertyChanged only when the value really changes. Each command disables itself while its task
 * runs and hands failures to an onError callback, so they do not escape the async void Execute.
 * The option records and SupportRow build display text, badges and layout values from core data,
 * and read localised strings through L.Get.
 */
namespace Norlelio.App.ViewModels;

using System.Windows.Input;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    protected bool SetProperty<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Compares with the type's default equality, so assigning an equal value raises no event
        // and returns false; callers can use the result to update dependent properties only on a
        // real change.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>
/// Wraps an asynchronous delegate as a bindable command that cannot start again until the running
/// call finishes; the optional canExecute adds a further condition and counts as true when absent.
/// </summary>
public sealed class AsyncRelayCommand(
    System.Func<System.Threading.Tasks.Task> execute,
    System.Action<System.Exception> onError,
    System.Func<bool>? canExecute = null) : ICommand
{
    private bool _isRunning;

    public event System.EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => !_isRunning && (canExecute?.Invoke() ?? true);

    /// <summary>
    /// async void because ICommand.Execute returns void; every exception from execute goes to
    /// onError instead of reaching the caller.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Checked again because Execute can be invoked directly, for example by a second click
        // before the UI has re-queried CanExecute.
        if (!CanExecute(parameter)) return;

        // Set and announced before the await, so bound controls stay disabled for the whole run.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        catch (System.Exception ex)
        {
            onError(ex);
        }
        finally
        {
            // Runs in finally, so the command re-enables after a failure too.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Public so owners can call it when the state behind canExecute changes, which the command
    /// cannot detect on its own.
    /// </summary>
    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}

// A command that takes its argument — clicking one element of a generated list
// needs to say which element.
public sealed class AsyncRelayCommand<T>(
    System.Func<T, System.Threading.Tasks.Task> execute,
    System.Action<System.Exception> onError) : ICommand
{
    private bool _isRunning;

    public event System.EventHandler? CanExecuteChanged;

    /// <summary>
    /// A parameter that is not a T, including null, leaves the command disabled.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && parameter is T;

    public async void Execute(object? parameter)
    {
        // The second pattern test only extracts the typed argument, because CanExecute has already
        // matched it.
        if (!CanExecute(parameter) || parameter is not T arg) return;

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute(arg);
        }
        catch (System.Exception ex)
        {
            onError(ex);
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}

// Indexer over the localised strings.
public sealed class Strings
{
    /// <summary>
    /// Nothing is cached here; each read of the indexer asks L.Get.
    /// </summary>
    public string this[string key] => Norlelio.Core.L10n.L.Get(key);
}

public sealed record LanguageOption(string Code, string Title, bool IsCurrent);

public sealed record AccountOption(string Token, bool IsActive, string? Detail)
{
    public string Display => Token;
    public string DetailText => Detail ?? "…";
    /// <summary>
    /// The first two characters, upper-cased: token "ab9f" gives "AB", and a token shorter than two
    /// characters gives "??".
    /// </summary>
    public string Badge => Token.Length >= 2 ? Token[..2].ToUpperInvariant() : "??";
    /// <summary>
    /// The active account cannot be forgotten.
    /// </summary>
    public bool CanForget => !IsActive;
}

public sealed record NodeOption(Norlelio.Core.VpnNode Node, bool IsSelected, string? Latency = null)
{
    // The country flag when one resolves, otherwise the country code.
    // The automatic node gets neither.
    public Avalonia.Media.IBrush? Flag => Node.IsAuto ? null : FlagBrushes.Of(Node.CountryCode);
    public bool HasFlag => Flag is not null;
    /// <summary>
    /// Falls back to "XX" when the node has no country code.
    /// </summary>
    public string Badge => string.IsNullOrEmpty(Node.CountryCode) ? "XX" : Node.CountryCode!;
    /// <summary>
    /// Only a non-automatic node whose flag did not resolve shows the badge, so such nodes show
    /// either a flag or a badge, and the automatic node shows neither.
    /// </summary>
    public bool HasBadge => !Node.IsAuto && Flag is null;
    public string Title => Node.Title;
    public string? Note => Node.Note;
    public bool HasNote => Note is not null;
    public string LatencyText => Latency ?? string.Empty;
    public bool HasLatency => !string.IsNullOrEmpty(Latency);
}

public sealed class SupportRow(Norlelio.Core.SupportMessage message, Norlelio.Core.AccountManager account)
{
    public Norlelio.Core.SupportMessage Message { get; } = message;
    public bool IsMine => Message.IsMine;
    public bool IsAnnouncement => Message.IsAnnouncement;
    public string? Body => Message.Body;

    /// <summary>
    /// Built once at construction; each attachment row gets the same account so it can fetch its
    /// own preview.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SupportAttachmentRow> Attachments { get; } =
        new System.Collections.Generic.List<SupportAttachmentRow>(
            message.Attachments.Select(a => new SupportAttachmentRow(a, account)));
    public bool HasAttachments => Attachments.Count > 0;

    // One mixed list — announcements and replies — so the card carries its own
    // byline: who said it and when.
    public string Caption
    {
        get
        {
            // Local time with the day first, for example "05.03 14:07".
            string when = Message.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm");
            // Announcements are checked first, so a message marked both as an announcement and as
            // mine gets the announcement label.
            if (IsAnnouncement)
                return Norlelio.Core.L10n.L.Get("support.announcement") + " · " + when;
            if (IsMine)
                return Norlelio.Core.L10n.L.Get("support.author.me") + " · " + when;
            // A reply with no author name falls back to the generic support label.
            string who = Message.AuthorName;
            return string.IsNullOrEmpty(who)
                ? Norlelio.Core.L10n.L.Get("support.author.support") + " · " + when
                : who + " · " + when;
        }
    }

    /// <summary>
    /// Announcements span the full width, the user's own messages sit on the right, and everyone
    /// else's sit on the left.
    /// </summary>
    public Avalonia.Layout.HorizontalAlignment Side
        => IsAnnouncement
            ? Avalonia.Layout.HorizontalAlignment.Stretch
            : IsMine
                ? Avalonia.Layout.HorizontalAlignment.Right
                : Avalonia.Layout.HorizontalAlignment.Left;

    /// <summary>
    /// Adds a top gap of 6 only when there is text above the attachments; an empty or whitespace
    /// body gives 0.
    /// </summary>
    public Avalonia.Thickness AttachmentsMargin
        => new(0, string.IsNullOrWhiteSpace(Body) ? 0 : 6, 0, 0);
}
