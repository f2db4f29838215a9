namespace Norlelio.Core;

/// <summary>
/// Выбор пользователя - подключаться сразу при запуске. Файл строкой on - выбор
/// включен, off - выключен; без файла клиент сам не подключается.
/// </summary>
public sealed class AutoConnectSetting
{
    public const string FileName = "autoconnect.txt";
    private const string On = "on";
    private const string Off = "off";

    private readonly string _path;

    public AutoConnectSetting(string path)
    {
        _path = path;
    }

    public bool Enabled
    {
        get
        {
            try
            {
                // Only "on" enables, in any case and ignoring surrounding whitespace. A missing
                // file, "off" or any other text means off.
                return File.Exists(_path)
                    && string.Equals(File.ReadAllText(_path).Trim(), On, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file reads as off.
                return false;
            }
        }

        set
        {
            try
            {
                // The whole file is replaced with "on" or "off".
                File.WriteAllText(_path, value ? On : Off);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Не записалось - выбор не сохранится после перезапуска; в журнал, не наружу.
                AppJournal.Current.Failure("app", "auto-connect setting not saved", ex);
            }
        }
    }
}
