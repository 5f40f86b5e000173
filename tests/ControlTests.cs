/*
 * Tests WinForms controls on their own, without a running window: the IPv4 input's paste handling,
 * the phone picker's list and selection, and the mapping between slider positions and zoom values.
 */
using System.Windows.Forms;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class ControlTests
{
    [Fact]
    public void PastedAddressWithAPortFillsTheBoxesAndRaisesThePort()
    {
        using var input = new Ipv4AddressInput(() => "", _ => { });
        int? port = null;
        input.PortPasted += value => port = value;
        // The leading zeros of "001" are dropped from the text, and the port after the colon is
        // raised through PortPasted.
        Assert.True(input.PasteAddress("192.168.001.20:5000"));
        Assert.Equal(("192.168.1.20", (int?)5000), (input.Text, port));
    }

    [Fact]
    public void AddressWithAPortOutOfRangeIsRefused()
    {
        using var input = new Ipv4AddressInput(() => "", _ => { });
        var ports = 0;
        input.PortPasted += _ => ports++;
        // 70000 is above 65535, so the whole paste is refused: the text stays empty and no port
        // event is raised.
        Assert.False(input.PasteAddress("192.168.1.20:70000"));
        Assert.Equal(("", 0), (input.Text, ports));
    }

    [Fact]
    public void PhonePickerListsPhonesByNameAndReturnsTheChosenOne()
    {
        DiscoveredPhone[] phones = [new("Pixel 8", "192.168.1.20", 4747), new("Galaxy S24", "192.168.1.21", 4748, "b7c1")];
        using var dialog = new PhonePickerDialog(phones, DesktopPalette.Light);
        var list = (ListBox)dialog.Controls.Find("DiscoveredPhones", true).Single();
        // Each item reads as the name, a spaced middle dot, then address:port.
        Assert.Equal("Galaxy S24  ·  192.168.1.21:4748", list.GetItemText(list.Items[1]));
        Assert.Null(dialog.Selection);
        // Selection follows the list's selected index and stays null until an item is chosen.
        list.SelectedIndex = 1;
        Assert.Equal(phones[1], dialog.Selection);
    }

    [Fact]
    public void ZoomSliderMapsPositionsOntoThePhoneRangeAndBack()
    {
        var camera = new CameraControlsState("auto", true, true, "focused", 2.5, 0.5, 8);
        using var slider = new TrackBar();
        ZoomSlider.ConfigurePhone(slider, camera, camera.Zoom);
        // The expected numbers fit steps of 0.1× from the phone's minimum. 75 steps cover 0.5 to
        // 8, and a zoom of 2.5 sits at (2.5 − 0.5)/0.1 = 20.
        Assert.Equal((0, 75, 20), (slider.Minimum, slider.Maximum, slider.Value));
        Assert.Equal((0.5, 2.5, 8.0), (ZoomSlider.PhoneValue(0, camera), ZoomSlider.PhoneValue(slider.Value, camera), ZoomSlider.PhoneValue(75, camera)));
    }
}
