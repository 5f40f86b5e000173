/*
 * Checks WindowChrome.HitTest zone by zone for a 900 by 600 client at 144 DPI, then drives a real
 * MainForm's title bar with raw mouse messages to see its close button close the form.
 */
using System.Windows.Forms;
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
        // Caption buttons stack from the right edge at 69 px each, so minimize starts at 900 - 207
        // = 693.
        Assert.Equal(WindowChrome.HtMinButton, Hit(900 - 3 * 69 + 30, 30));
        Assert.Equal(WindowChrome.HtMaxButton, Hit(900 - 2 * 69 + 30, 30));
        Assert.Equal(WindowChrome.HtClose, Hit(900 - 69 + 30, 30));
        // Row 66 is the first row below the title bar.
        Assert.Equal(WindowChrome.HtClient, Hit(400, 66));
        // x = 900 lies outside the client width and gets 0.
        Assert.Equal(0, Hit(900, 30));
    }

    [Fact]
    public void OnlyANormalWindowResizesAtItsEdges()
    {
        Assert.Equal(10, WindowChrome.HitTest(new Point(4, 300), Client, 144, 66, maximized: false));
        Assert.Equal(17, WindowChrome.HitTest(new Point(895, 595), Client, 144, 66, maximized: false));
        // When maximized, the 9 px resize band is gone, so the left edge is client and the
        // top-right corner is the close button.
        Assert.Equal(WindowChrome.HtClient, WindowChrome.HitTest(new Point(4, 300), Client, 144, 66, maximized: true));
        Assert.Equal(WindowChrome.HtClose, WindowChrome.HitTest(new Point(895, 2), Client, 144, 66, maximized: true));
    }

    [Fact]
    public void AClickOnTheTitleBarsCloseButtonClosesTheWindow()
    {
        string settings = Path.Combine(Path.GetTempPath(), "teltaria-chrome-" + Guid.NewGuid().ToString("N") + ".json");
        // A unique temp settings path keeps the form off the user's settings file.
        using var form = new MainForm(new AppSettings(), false, settingsFilePath: settings);
        bool closed = false;
        form.FormClosed += (_, _) => closed = true;
        form.Show();
        var titleBar = form.Controls.Cast<Control>().Single(control => control.AccessibleRole == AccessibleRole.TitleBar);
        var close = new Point(titleBar.Width - 10, 20);
        // Off Windows the press reaches the title bar; the release goes to the form, which took the capture.
        Send(titleBar, 0x0201, close);
        Send(form, 0x0202, close);
        Assert.True(closed);
    }

    private static void Send(Control control, int message, Point point)
    {
        // lParam packs y in the high word and x in the low word. OnMessage handles the message at
        // once, without going through the queue.
        var sent = Message.Create(control.Handle, message, IntPtr.Zero, (IntPtr)(point.Y << 16 | point.X));
        control.WindowTarget.OnMessage(ref sent);
    }
}
