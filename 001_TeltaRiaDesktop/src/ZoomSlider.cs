namespace TeltaRia.Desktop;

/// <summary>
/// Maps a TrackBar onto the phone camera's zoom range in steps of about 0.1×: positions 0 to N
/// cover MinZoom to MaxZoom, so both ends are exact. For example, 1× to 10× gives 90 steps.
/// </summary>
internal static class ZoomSlider
{
    /// <summary>A camera offers zoom when it reports a finite, positive range wider than nothing.</summary>
    internal static bool IsAvailable(CameraControlsState? state) =>
        state is not null && double.IsFinite(state.MinZoom) && double.IsFinite(state.MaxZoom) &&
        state.MinZoom > 0 && state.MaxZoom > state.MinZoom;

    internal static void ConfigurePhone(TrackBar slider, CameraControlsState state, double displayed)
    {
        var steps = Steps(state);
        slider.SetRange(0, steps);
        slider.SmallChange = 1;
        slider.LargeChange = Math.Max(1, steps / 10);
        slider.TickStyle = TickStyle.BottomRight;
        // One tick per whole zoom step: 10 positions.
        slider.TickFrequency = 10;
        var position = (displayed - state.MinZoom) / (state.MaxZoom - state.MinZoom) * steps;
        slider.Value = double.IsFinite(position) ? Math.Clamp((int)Math.Round(position), 0, steps) : 0;
    }

    /// <summary>The zoom at a slider position, rounded to 0.01× and kept inside the range.</summary>
    internal static double PhoneValue(int sliderValue, CameraControlsState state)
    {
        var steps = Steps(state);
        var value = state.MinZoom + (state.MaxZoom - state.MinZoom) * Math.Clamp(sliderValue, 0, steps) / steps;
        return Math.Clamp(Math.Round(value, 2), state.MinZoom, state.MaxZoom);
    }

    private static int Steps(CameraControlsState state) => Math.Max(1, (int)Math.Round((state.MaxZoom - state.MinZoom) * 10));
}
