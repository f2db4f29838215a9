namespace Norlelio.Core;

/// <summary>
/// Запуск при входе в Windows. Вид как у AutoConnectSetting:
/// файл строкой on/off, по отсутствующему - on.
/// </summary>
public sealed class AutostartSetting
{
    public const string FileName = "autostart.txt";
    private const string On = "on";
    private const string Off = "off";

    private readonly string _path;

    public AutostartSetting(string path)
    {
        _path = path;
    }

    public bool Enabled
    {
        get
        {
            try
            {
                // This is the opposite default to auto-connect: only "off" disables. A missing
                // file or any other text means enabled.
                return !File.Exists(_path)
                    || !string.Equals(File.ReadAllText(_path).Trim(), Off, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file also reads as enabled.
                return true;
            }
        }

        set
        {
            try
            {
                File.WriteAllText(_path, value ? On : Off);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Не записалось - выбор не сохранится после перезапуска; в журнал, не наружу.
                AppJournal.Current.Failure("app", "autostart setting not saved", ex);
            }
        }
    }
}
