namespace Norlelio.Core.L10n;

/// <summary>
/// Persisted language preference: the bare code (<c>en</c>, <c>ru</c>) or
/// <see cref="System"/> for «as in the system». Android: <c>L10n.kt</c>.
/// </summary>
public interface ILanguageStore
{
    /// <summary>The stored preference; written ONLY from an explicit picker choice.</summary>
    string Preference { get; set; }

    /// <summary>
    /// The system's UI-language list, most preferred first — a capability, not
    /// a preference source: the preference is written solely from an explicit
    /// click. Empty where the host cannot ask the system.
    /// </summary>
    IReadOnlyList<string> SystemLanguages { get; }
}
