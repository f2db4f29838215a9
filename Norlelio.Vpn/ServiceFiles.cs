namespace Norlelio.Vpn;

// Shared file, folder and adapter names used by the service and its helper.
public static class ServiceFiles
{
    public const string LogsFolderName = "logs";

    public const string TempFolderName = "temp";

    public const string EngineLogFileName = "vpn-engine.log";
    public const string StartupErrorFileName = "norlelio-service-error.log";
    public const string AdapterName = "NorlelioConnect";

    /// <summary>
    /// Example: "svc" gives "svc/logs" through Path.Combine.
    /// </summary>
    public static string LogsFolder(string serviceFolder) => Path.Combine(serviceFolder, LogsFolderName);
}
