using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class WindowChromeTests
{
    // At 144 DPI: title bar 66 px, caption buttons 69 px wide, icon zone 60 px, resize band 9 px.
    private static readonly Size Client = new(900, 600);

    [Fact]
    public void HitTestFindsEachZoneWhereTheTitleBarPaintsIt()
    {
        int Hit(int x, int y) => WindowChrome.HitTest(new Point(x, y), Client, 144, 66, maximized: false);
        Assert.Equal(WindowChrome.HtSysMenu, Hit(30, 30));
        Assert.Equal(WindowChrome.HtCaption, Hit(400, 30));
        Assert.Equal(WindowChrome.HtMinButton, Hit(900 - 3 * 69 + 30, 30));
        Assert.Equal(WindowChrome.HtMaxButton, Hit(900 - 2 * 69 + 30, 30));
        Assert.Equal(WindowChrome.HtClose, Hit(900 - 69 + 30, 30));
        Assert.Equal(WindowChrome.HtClient, Hit(400, 66));
        Assert.Equal(0, Hit(900, 30));
    }

    [Fact]
    public void OnlyANormalWindowResizesAtItsEdges()
    {
        Assert.Equal(10, WindowChrome.HitTest(new Point(4, 300), Client, 144, 66, maximized: false));
        Assert.Equal(17, WindowChrome.HitTest(new Point(895, 595), Client, 144, 66, maximized: false));
        Assert.Equal(WindowChrome.HtClient, WindowChrome.HitTest(new Point(4, 300), Client, 144, 66, maximized: true));
        Assert.Equal(WindowChrome.HtClose, WindowChrome.HitTest(new Point(895, 2), Client, 144, 66, maximized: true));
    }
}
