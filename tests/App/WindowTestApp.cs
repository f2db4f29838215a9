using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Norlelio.Tests.App.WindowTestApp))]

namespace Norlelio.Tests.App;

/// <summary>
/// The headless platform with the program's own App, so App.axaml brings in Resources.axaml and
/// Styles.axaml. App skips its start-up without a desktop lifetime; tests build the window.
/// </summary>
public static class WindowTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Norlelio.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
