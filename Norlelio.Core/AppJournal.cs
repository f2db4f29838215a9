namespace Norlelio.Core;

/// <summary>
/// Журнал клиентского приложения.
/// </summary>
/// <remarks>
/// До <see cref="OpenAt"/> <see cref="Current"/> - журнал без файла: записи в
/// него ничего не делают.
/// </remarks>
public sealed class AppJournal
{
    public const string FileName = "norlelio-app.log";

    private readonly JournalFile? _file;

    /// <summary>
    /// Instances come only from OpenAt and the fileless default.
    /// </summary>
    private AppJournal(JournalFile? file, string? path)
    {
        _file = file;
        Path = path;
    }

    /// <summary>
    /// Фактический путь файла; null, если журнал без файла.
    /// </summary>
    public string? Path { get; }

    /// <summary>
    /// Открывает журнал в данной папке; сбой ввода-вывода не роняет приложение:
    /// получается <see cref="AppJournal.Current"/> без файла.
    /// </summary>
    public static void OpenAt(string folder)
    {
        try
        {
            // This is inside the try, so an invalid folder path also falls back to a fileless
            // journal.
            Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, FileName);
            Current = new AppJournal(new JournalFile(path, JournalFile.DefaultMaxBytes, JournalFile.MaxMessageChars), path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // This replaces any journal opened earlier, so a failed reopen also stops writing to
            // the previous file.
            Current = new AppJournal(null, null);
        }
    }

    /// <summary>Текущий журнал приложения.</summary>
    public static AppJournal Current { get; private set; } = new(null, null);

    /// <summary>
    /// With no file every write is a no-op and never throws.
    /// </summary>
    public void Info(string area, string message)
        => _file?.Write(JournalLevel.Info, area, message);

    public void Write(JournalLevel level, string area, string message)
        => _file?.Write(level, area, message);

    public void Warn(string area, string message)
        => _file?.Write(JournalLevel.Warn, area, message);

    public void Error(string area, string message)
        => _file?.Write(JournalLevel.Error, area, message);

    /// <summary>
    /// Ошибка с описанием исключения (<see cref="LogFormat.Error"/>).
    /// </summary>
    public void Failure(string area, string what, Exception ex)
        => Error(area, what + " " + LogFormat.Error(ex));

    /// <summary>
    /// Узел для журнала: «auto» для автовыбора, «auto(unset)» для
    /// <paramref name="node"/> == <c>null</c>, иначе локация и имя.
    /// </summary>
    public static string Describe(VpnNode? node)
        => node switch
        {
            { IsAuto: true } => "auto",
            { } => $"{node.Location}/{node.Name}",
            null => "auto(unset)"
        };
}
