using System.Runtime.CompilerServices;

// Localization, the app journal and the settings files are process-wide: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norlelio.Tests;

static class TestDataHome
{
    // The app folder (LocalApplicationData) of every test and of the processes they start lies in
    // a temp folder, never in the user's own.
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norlelio-data-").FullName);
}
