using Avalonia;
using Avalonia.Media;
using Norlelio.App.ViewModels;
using SolmeDex;

namespace Norlelio.Tests;

public sealed class AppRulesTests
{
    static readonly TimeSpan Long = TunnelWatchdog.StuckLimit + TunnelWatchdog.UnstableLimit;

    [Fact]
    public void WatchdogRecoversALastingUnusableTunnelAndReportsAHungConnectOnce()
    {
        // An unstable tunnel, or one the engine keeps paused, is dialled again once the pacer allows.
        Assert.Equal(WatchdogVerdict.Recover, TunnelWatchdog.Decide(VpnStatus.Unstable, false, TunnelWatchdog.UnstableLimit, true, true));
        Assert.Equal(WatchdogVerdict.Recover, TunnelWatchdog.Decide(VpnStatus.Connecting, true, Long, false, true));
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Unstable, false, Long, false, false));
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Unstable, false, TunnelWatchdog.UnstableLimit - TimeSpan.FromSeconds(1), false, true));
        // A pause is never reported as a hung connect.
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Connecting, true, Long, false, false));

        // A connect or disconnect that never settles is reported, but not over a banner already up.
        Assert.Equal(WatchdogVerdict.ReportStuck, TunnelWatchdog.Decide(VpnStatus.Connecting, false, TunnelWatchdog.StuckLimit, false, true));
        Assert.Equal(WatchdogVerdict.ReportStuck, TunnelWatchdog.Decide(VpnStatus.Disconnecting, false, Long, false, false));
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Connecting, false, Long, true, true));
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Connecting, false, TunnelWatchdog.UnstableLimit, false, true));

        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Connected, false, Long, false, true));
        Assert.Equal(WatchdogVerdict.Nothing, TunnelWatchdog.Decide(VpnStatus.Disconnected, false, Long, false, true));
    }

    [Theory]
    [InlineData("1.4.0+abc", "1.5.0", true)]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.5.0", " 1.5.0 ", false)]
    [InlineData("1.5.0", "1.4.9", false)]
    [InlineData("неизвестна", "2.0", false)]
    [InlineData("1.5.0", "soon", false)]
    [InlineData("1.5.0", null, false)]
    public void UpdateIsOfferedOnlyForANewerPublishedVersion(string current, string? published, bool newer) =>
        Assert.Equal(newer, UpdateCheck.IsNewer(current, published));

    [Fact]
    public void FlagsAreDrawnAsStripesOrANordicCross()
    {
        Assert.Null(FlagBrushes.Of("XX"));
        Assert.Null(FlagBrushes.Of(null));

        // NL: red, white, blue from top to bottom; the same colour across a stripe.
        var nl = FlagBrushes.Of(" nl")!;
        Assert.Equal(Color.Parse("#AE1C28"), ColorAt(nl, 0.9, 0.1));
        Assert.Equal(Color.Parse("#FFFFFF"), ColorAt(nl, 0.1, 0.5));
        Assert.Equal(Color.Parse("#21468B"), ColorAt(nl, 0.5, 0.9));

        // FR: blue, white, red from left to right.
        var fr = FlagBrushes.Of("FR")!;
        Assert.Equal(Color.Parse("#002654"), ColorAt(fr, 0.1, 0.9));
        Assert.Equal(Color.Parse("#FFFFFF"), ColorAt(fr, 0.5, 0.1));
        Assert.Equal(Color.Parse("#ED2939"), ColorAt(fr, 0.9, 0.5));

        // NO: red field, white cross off-centre towards the hoist, blue cross inside it.
        var no = FlagBrushes.Of("NO")!;
        Assert.Equal(Color.Parse("#BA0C2F"), ColorAt(no, 0.1, 0.1));
        Assert.Equal(Color.Parse("#BA0C2F"), ColorAt(no, 0.9, 0.9));
        Assert.Equal(Color.Parse("#BA0C2F"), ColorAt(no, 0.5, 0.2));
        Assert.Equal(Color.Parse("#FFFFFF"), ColorAt(no, 0.32, 0.1));
        Assert.Equal(Color.Parse("#FFFFFF"), ColorAt(no, 0.9, 0.42));
        Assert.Equal(Color.Parse("#00205B"), ColorAt(no, 0.375, 0.9));
        Assert.Equal(Color.Parse("#00205B"), ColorAt(no, 0.9, 0.5));
        // SE has no inner colour: the cross is yellow through its middle.
        Assert.Equal(Color.Parse("#FECC00"), ColorAt(FlagBrushes.Of("SE")!, 0.375, 0.5));
    }

    // The colour the brush paints at a point given as fractions of the width and height.
    static Color ColorAt(IBrush brush, double x, double y)
    {
        if (brush is LinearGradientBrush stripes)
        {
            var along = stripes.EndPoint.Point.X > 0 ? x : y;
            return stripes.GradientStops.First(s => s.Offset >= along).Color;
        }
        // The cross is rectangles over a field, the first one drawn; the last one under the point shows.
        var parts = ((DrawingGroup)((DrawingBrush)brush).Drawing!).Children.Cast<GeometryDrawing>()
            .Select(d => (Area: ((RectangleGeometry)d.Geometry!).Rect, Color: ((ISolidColorBrush)d.Brush!).Color)).ToList();
        var field = parts[0].Area;
        var point = new Point(field.X + x * field.Width, field.Y + y * field.Height);
        return parts.Last(p => p.Area.Contains(point)).Color;
    }
}
