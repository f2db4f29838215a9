namespace Norlelio.Core;

/// <summary>
/// Severity of a client-journal entry; the host colors a row by it and the
/// support packet writes the word beside the text. Open enum vocabulary:
/// an older client receiving a higher code treats it as
/// <see cref="Info"/>.
/// </summary>
public enum JournalLevel
{
    /// <summary>
    /// Higher unknown codes fall back here. Member order fixes each level's code.
    /// </summary>
    Info,
    Warn,
    Error,
}
