/*
 * Builds three of the main window's panels: the capture settings panel, the camera preview with
 * its zoom header and action bar, and the bottom status strip. Each builder lays out controls that
 * are fields of the form and returns a detached container for the caller to place. The builders
 * only style controls and wire events to form methods such as ApplyCaptureChoice, SetZoomMode and
 * ToggleFreeze. Several controls start hidden, disabled or with placeholder text, and other form
 * code updates them once a phone connects.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using TeltaRia.Video;
namespace TeltaRia.Desktop;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Stacks four rows: a 36px title, 34px mode tabs, a 26px hint and the camera row, which takes
    /// the remaining height. The grid sits inside a plain panel that fills its parent.
    /// </summary>
    private Control CapturePanel()
    {
        var panel=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};var grid=Grid(1,4);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute,36));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,34));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,26));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        // The title's first column takes whatever width is left after the 94px Advanced column and
        // the auto-sized Apply column at the right.
        var title=Grid(3,1);title.ColumnStyles.Clear();title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,94));title.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        title.Controls.Add(Copy("Capture mode",12,Graphite,true),0,0);
        // The cast requires advancedCaptureButton to be a ConsoleButton at runtime; any other
        // Button type throws InvalidCastException here.
        advancedCaptureButton.Text="Advanced…";advancedCaptureButton.Name="AdvancedCaptureSettings";advancedCaptureButton.AccessibleName="Advanced capture settings";advancedCaptureButton.AccessibleDescription="Choose a custom resolution and frame rate.";advancedCaptureButton.Dock=DockStyle.Fill;advancedCaptureButton.Margin=new(0,0,0,3);advancedCaptureButton.Font=new(Font.FontFamily,9.5f);((ConsoleButton)advancedCaptureButton).Quiet=false;
        deviceToolTip.SetToolTip(advancedCaptureButton,"Choose a custom resolution and frame rate.");
        title.Controls.Add(advancedCaptureButton,1,0);
        // Apply starts hidden and disabled, and nothing in this method turns it on, so it only
        // appears when other code changes Visible and Enabled.
        applyCaptureButton.Text="Apply";applyCaptureButton.AccessibleName="Apply capture settings";applyCaptureButton.Dock=DockStyle.Fill;applyCaptureButton.Margin=new(4,0,0,3);applyCaptureButton.Font=new(Font.FontFamily,9.5f,FontStyle.Bold);applyCaptureButton.Visible=false;applyCaptureButton.Enabled=false;
        // BindTheme receives a lambda rather than fixed colours, so the accent colours are taken
        // from whichever palette p it supplies.
        BindTheme(applyCaptureButton,p=>{applyCaptureButton.BackColor=p.Accent;applyCaptureButton.ForeColor=p.OnAccent;});
        // Every Enabled change, in either direction, calls SetSurfaceMotion with true.
        applyCaptureButton.EnabledChanged+=(_,_)=>SetSurfaceMotion(applyCaptureButton,true);
        applyCaptureButton.Click+=(_,_)=>ApplyCaptureChoice();
        deviceToolTip.SetToolTip(applyCaptureButton,"Reconnect with the selected resolution and frame rate.");
        title.Controls.Add(applyCaptureButton,2,0);grid.Controls.Add(title,0,0);

        // Each StreamResolution value becomes a ResolutionChoice holding the value and its
        // Label(). Enum.GetValues returns them in ascending underlying-value order, so the list
        // follows the enum's numeric order, and DisplayMember makes the combo box show the Label
        // property.
        ConfigurePicker(resolutionInput);resolutionInput.Items.AddRange(Enum.GetValues<StreamResolution>().Select(value=>new ResolutionChoice(value,value.Label())).Cast<object>().ToArray());resolutionInput.DisplayMember=nameof(ResolutionChoice.Label);
        ConfigurePicker(frameRateInput);frameRateInput.Items.AddRange(Enum.GetValues<StreamFrameRate>().Select(value=>new FrameRateChoice(value,value.Label())).Cast<object>().ToArray());frameRateInput.DisplayMember=nameof(FrameRateChoice.Label);
        // Changing either picker runs the same CaptureSelectionChanged handler, so resolution and
        // frame rate edits are handled in one place.
        resolutionInput.SelectedIndexChanged+=(_,_)=>CaptureSelectionChanged();frameRateInput.SelectedIndexChanged+=(_,_)=>CaptureSelectionChanged();

        var modeTabs=Grid(3,1);modeTabs.AccessibleName="Capture mode";
        // One SegmentButton is added per CaptureMode, in enum order. Each button except Quality
        // gets a 3px right margin as the gap to its neighbour. Because a foreach variable is fresh
        // on each iteration, every click handler passes its own mode to SelectCaptureMode.
        // captureModeButtons is keyed by mode so other code can find a mode's button.
        foreach(var mode in Enum.GetValues<CaptureMode>()){var button=new SegmentButton{Text=mode.ToString(),Dock=DockStyle.Fill,Margin=new(0,0,mode==CaptureMode.Quality?0:3,0)};button.AccessibleName=mode.ToString();button.AccessibleDescription=CaptureModes.Summary(mode);deviceToolTip.SetToolTip(button,CaptureModes.Summary(mode));button.Click+=(_,_)=>SelectCaptureMode(mode);captureModeButtons.Add(mode,button);modeTabs.Controls.Add(button);}
        grid.Controls.Add(modeTabs,0,1);

        // The hint label fills the 26px third row and takes its colour from the palette's
        // Secondary entry.
        captureModeHint.Dock=DockStyle.Fill;captureModeHint.Margin=Padding.Empty;captureModeHint.TextAlign=ContentAlignment.MiddleLeft;captureModeHint.Font=new(Font.FontFamily,9);BindTheme(captureModeHint,p=>captureModeHint.ForeColor=p.Secondary);grid.Controls.Add(captureModeHint,0,2);

        var advanced=new ContextMenuStrip();advanced.Opening+=(_,e)=>advanced!.Visible=advancedCaptureButton.Visible;
        // A fresh ResolutionChoice is built here, so the selection only lands if it compares equal
        // to the matching item added to resolutionInput. Setting SelectedItem raises
        // CaptureSelectionChanged, and ApplyCaptureChoice then applies the choice at once instead
        // of waiting for the Apply button. Each item adds its own Opening handler, so the check
        // marks are refreshed from SelectedResolution every time the menu opens.
        var advancedResolution=new ToolStripMenuItem("Resolution");foreach(var choice in Enum.GetValues<StreamResolution>()){var resolution=choice;var item=new ToolStripMenuItem(resolution.Label(),null,(_,_)=>{resolutionInput.SelectedItem=Enum.GetValues<StreamResolution>().Select(value=>new ResolutionChoice(value,value.Label())).First(candidate=>candidate.Value==resolution);ApplyCaptureChoice();});advanced.Opening+=(_,_)=>item.Checked=SelectedResolution==resolution;advancedResolution.DropDownItems.Add(item);}
        // Same pattern as the resolution items: selection relies on FrameRateChoice equality,
        // applies immediately, and the check marks follow SelectedFrameRate on each open.
        var advancedRate=new ToolStripMenuItem("Frame rate target");foreach(var rate in Enum.GetValues<StreamFrameRate>()){var frameRate=rate;var item=new ToolStripMenuItem(rate.Label(),null,(_,_)=>{frameRateInput.SelectedItem=Enum.GetValues<StreamFrameRate>().Select(value=>new FrameRateChoice(value,value.Label())).First(candidate=>candidate.Value==frameRate);ApplyCaptureChoice();});advanced.Opening+=(_,_)=>item.Checked=SelectedFrameRate==frameRate;advancedRate.DropDownItems.Add(item);}
        // Camera format items call SelectCameraFormat instead of a picker, and ShowItemToolTips on
        // the drop-down makes each item's Summary() text appear on hover. As with the other
        // submenus, the check marks are recomputed from SelectedCameraFormat on every open.
        var advancedFormat=new ToolStripMenuItem("Camera format");((ToolStrip)advancedFormat.DropDown).ShowItemToolTips=true;foreach(var mode in Enum.GetValues<CameraFormatMode>()){var format=mode;var item=new ToolStripMenuItem(format.Label(),null,(_,_)=>SelectCameraFormat(format)){ToolTipText=format.Summary()};advanced.Opening+=(_,_)=>item.Checked=SelectedCameraFormat==format;advancedFormat.DropDownItems.Add(item);}
        // The label is recomputed on every open from the formats currently offered.
        var formatState=new ToolStripMenuItem{Enabled=false};advanced.Opening+=(_,_)=>{formatState!.Text=$"Camera format: {CameraFormatState()}";};advancedFormat.DropDownItems.Add(new ToolStripSeparator());advancedFormat.DropDownItems.Add(formatState);
        // The menu's top level always lists Resolution, Frame rate target and Camera format, in
        // that order.
        advanced.Items.Add(advancedResolution);advanced.Items.Add(advancedRate);advanced.Items.Add(advancedFormat);
        // A left click runs UpdateFormatMenu and then shows the menu at the button's top-left
        // corner (Point.Empty). Because the menu is also the button's ContextMenuStrip, a right
        // click opens it without calling UpdateFormatMenu. The Disposed handler disposes the menu
        // together with the button.
        advancedCaptureButton.ContextMenuStrip=advanced;ThemeMenu(advanced);advancedCaptureButton.Click+=(_,_)=>{UpdateFormatMenu();advanced.Show(advancedCaptureButton,Point.Empty);};advancedCaptureButton.Disposed+=(_,_)=>advanced?.Dispose();
        deviceToolTip.SetToolTip(captureModeHint,"Capture changes apply automatically while connected. The phone may use a lower supported resolution or frame rate.");

        // The camera picker is filled the same way as the resolution list, with one CameraChoice
        // per CameraLens showing its Label().
        ConfigurePicker(cameraInput);cameraInput.Items.AddRange(Enum.GetValues<CameraLens>().Select(value=>new CameraChoice(value,value.Label())).Cast<object>().ToArray());cameraInput.DisplayMember=nameof(CameraChoice.Label);
        cameraInput.SelectedIndexChanged+=(_,_)=>CaptureSelectionChanged();
        // Only the button that becomes checked writes the selection, so the partner being
        // unchecked does not overwrite it. The new CameraChoice must compare equal to a list item.
        // One selection change runs CaptureSelectionChanged first and then CameraChanged, in
        // subscription order. Front gets the 3px gap, which separates the two tabs only when it
        // comes first.
        cameraInput.SelectedIndexChanged+=CameraChanged;var cameraRow=Columns(33,67);var cameraLabel=Copy("Camera",9.5f,Muted,false);cameraLabel.TextAlign=ContentAlignment.MiddleLeft;cameraRow.Controls.Add(cameraLabel,0,0);var cameraTabs=Grid(2,1);cameraTabs.AccessibleName="Phone camera";cameraTabs.Dock=DockStyle.None;cameraTabs.Anchor=AnchorStyles.Left|AnchorStyles.Right;cameraTabs.Height=34;foreach(var lens in Enum.GetValues<CameraLens>()){var button=new SegmentButton{Text=lens.ToString(),Dock=DockStyle.Fill,Margin=new(0,0,lens==CameraLens.Front?3:0,0)};button.AccessibleName=lens.Label();button.CheckedChanged+=(_,_)=>{if(button.Checked)cameraInput.SelectedItem=new CameraChoice(lens,lens.Label());};deviceToolTip.SetToolTip(button,"Switch between the front and back camera (Alt+E).");cameraButtons.Add(lens,button);cameraTabs.Controls.Add(button);}cameraRow.Controls.Add(cameraTabs,1,0);
        // The camera row goes into the fourth, percent-sized row, so it gets all the height left
        // after the three fixed rows.
        grid.Controls.Add(cameraRow,0,3);
        panel.Controls.Add(grid);return panel;
    }
    /// <summary>
    /// Lays out a 40px header holding connection status and zoom controls, the preview image
    /// filling the middle, and a 48px action bar.
    /// </summary>
    private Control PreviewPanel()
    {
        var panel=Surface(true);panel.Padding=new(1,8,1,8);var grid=Grid(1,3);grid.RowStyles.Add(new RowStyle(SizeType.Absolute,40));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        // The header gives 23% of its width to the connection status and 77% to the zoom controls,
        // with 12px of inner padding on both sides.
        var header=Grid(2,1);header.ColumnStyles.Clear();header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,23));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,77));header.Padding=new(12,0,12,0);
        // The panel starts in the offline state: the text reads "Offline" and the 6×6 dot is
        // muted. The label's 11px top margin and the dot's 16px top margin place both near the
        // middle of the 40px header.
        var connection=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,Margin=Padding.Empty,WrapContents=false};liveTextLabel.Text="Offline";liveTextLabel.AutoSize=true;liveTextLabel.ForeColor=Paper;liveTextLabel.Font=new(Font.FontFamily,10.5f,FontStyle.Bold);liveTextLabel.Margin=new(0,11,8,0);liveTextLabel.AccessibleName="Camera connection status";liveDot.Size=new(6,6);liveDot.Margin=new(0,16,0,0);liveDot.BackColor=PreviewMuted;connection.Controls.Add(liveTextLabel);connection.Controls.Add(liveDot);header.Controls.Add(connection,0,0);
        // The zoom strip is docked right and sizes itself to its contents, so it hugs the header's
        // right edge. The readout starts at 1.0×.
        var zooming=new FlowLayoutPanel{Dock=DockStyle.Right,FlowDirection=FlowDirection.LeftToRight,Margin=Padding.Empty,WrapContents=false,AutoSize=true};zoomLabel.Text="1.0×";zoomLabel.ForeColor=PreviewMuted;zoomLabel.AutoSize=true;zoomLabel.Margin=new(0,11,8,0);
        // Both zoom modes always stay on screen so switching is explicit; Crop is the default.
        zoomInput.Width=150;zoomInput.Margin=new(0,5,0,0);zoomInput.TabStop=true;zoomInput.Name="MainZoomSlider";
        // MainZoomChanged runs on every value change, including each step of a drag.
        zoomInput.ValueChanged+=(_,_)=>MainZoomChanged();
        // Zoom is persisted only when the mouse or a key is released and only in Crop mode, so a
        // drag saves once rather than on every intermediate value.
        zoomInput.MouseUp+=(_,_)=>{if(zoomMode==ZoomMode.Crop)PersistZoom();};
        zoomInput.KeyUp+=(_,_)=>{if(zoomMode==ZoomMode.Crop)PersistZoom();};
        // Each button is paired with its ZoomMode in a tuple. The handler ignores events while
        // updatingMainZoom is set, which lets code set Checked without calling SetZoomMode again.
        // It also ignores the partner button being unchecked, so one switch calls SetZoomMode
        // once.
        foreach(var (button,mode) in new[]{(cropZoomMode,ZoomMode.Crop),(phoneZoomMode,ZoomMode.Phone)}){button.Size=new(56,30);button.Margin=new(0,4,4,0);button.CheckedChanged+=(_,_)=>{if(!updatingMainZoom&&button.Checked)SetZoomMode(mode);};zooming.Controls.Add(button);}
        // Left to right, the strip shows the Crop button, the Phone button, the zoom readout and
        // then the slider.
        zooming.Controls.Add(zoomLabel);zooming.Controls.Add(zoomInput);header.Controls.Add(zooming,1,0);grid.Controls.Add(header,0,0);
        // Zoom size mode scales the frame to fit while keeping its aspect ratio, so bars of
        // PreviewSurface colour fill any leftover space.
        preview.Dock=DockStyle.Fill;preview.Margin=Padding.Empty;preview.BackColor=PreviewSurface;preview.SizeMode=PictureBoxSizeMode.Zoom;preview.AccessibleName="Camera preview";preview.Cursor=Cursors.Default;
        // Panning is driven directly by mouse input rather than a scroll container so no
        // native scrollbar can ever appear overlapping the video.
        preview.MouseDown+=PreviewMouseDown;preview.MouseMove+=PreviewMouseMove;preview.MouseUp+=PreviewMouseUp;preview.MouseLeave+=(_,_)=>{if(!panning)preview.Cursor=CanAdjustView&&zoom>1?Cursors.SizeAll:Cursors.Default;};grid.Controls.Add(preview,0,1);
        // The action bar has four columns with 12px side padding and a 10px top inset.
        var actions=Grid(4,1);actions.Padding=new(12,10,12,0);
        // Freeze starts disabled. Like the other action buttons, it must be a ConsoleButton at
        // runtime for the PreviewStyle cast to succeed.
        freezeButton.Text="Freeze video";freezeButton.Dock=DockStyle.Fill;freezeButton.Width=134;freezeButton.Margin=Padding.Empty;freezeButton.BackColor=Graphite;freezeButton.ForeColor=Paper;((ConsoleButton)freezeButton).PreviewStyle=true;freezeButton.Enabled=false;freezeButton.Click+=(_,_)=>ToggleFreeze();actions.Controls.Add(freezeButton,0,0);
        // The preview toggle is configured here but added to the last column further down, after
        // Mirror, so the bar reads Freeze, Rotate, Mirror, Hide preview.
        previewToggleButton.Text="Hide preview";previewToggleButton.Dock=DockStyle.Fill;previewToggleButton.Width=134;previewToggleButton.Margin=Padding.Empty;previewToggleButton.BackColor=Graphite;previewToggleButton.ForeColor=Paper;((ConsoleButton)previewToggleButton).PreviewStyle=true;previewToggleButton.Click+=(_,_)=>TogglePreviewVisibility();
        rotateButton.Text="Rotate 90°";rotateButton.AccessibleName="Rotate camera clockwise";rotateButton.Dock=DockStyle.Fill;rotateButton.Margin=Padding.Empty;rotateButton.BackColor=Graphite;rotateButton.ForeColor=Paper;((ConsoleButton)rotateButton).PreviewStyle=true;rotateButton.Click+=(_,_)=>RotateCamera();deviceToolTip.SetToolTip(rotateButton,"Rotate the preview and webcam output 90° clockwise. Your choice is remembered.");actions.Controls.Add(rotateButton,1,0);
        // The mirror button gets no Text here, so UpdateMirrorButton is called at once to give it
        // its text and state before the panel is first shown.
        mirrorButton.Name="MirrorButton";mirrorButton.Dock=DockStyle.Fill;mirrorButton.Margin=new(8,0,8,0);mirrorButton.BackColor=Graphite;mirrorButton.ForeColor=Paper;((ConsoleButton)mirrorButton).PreviewStyle=true;mirrorButton.Click+=(_,_)=>ToggleMirror();UpdateMirrorButton();actions.Controls.Add(mirrorButton,2,0);
        actions.Controls.Add(previewToggleButton,3,0);grid.Controls.Add(actions,0,2);
        panel.Controls.Add(grid);return panel;
    }
    /// <summary>
    /// Splits the bottom strip into a flexible left area, a 20px empty spacer column and a 336px
    /// column for the virtual webcam status.
    /// </summary>
    private Control StatusPanel()
    {
        var panel=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new(0,12,0,0),TabIndex=2};var grid=Grid(3,1);grid.ColumnStyles.Clear();grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,20));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,336));
        // The left area gives 60% of its height to the status message and 40% to the statistics
        // row. The message starts with the instruction to open the app on the phone.
        var left=Grid(1,2);left.RowStyles.Add(new RowStyle(SizeType.Percent,60));left.RowStyles.Add(new RowStyle(SizeType.Percent,40));statusLabel.Text="Open TeltaRia on your phone to connect.";statusLabel.Dock=DockStyle.Fill;statusLabel.Margin=Padding.Empty;statusLabel.AutoEllipsis=false;statusLabel.AccessibleRole=AccessibleRole.StatusBar;statusLabel.Font=new(Font.FontFamily,10);left.Controls.Add(statusLabel,0,0);
        // The statistics row starts hidden. Its reference is kept in streamTelemetry so other form
        // code can show it later.
        var telemetry=Columns(37,63);telemetry.AccessibleName="Live stream statistics";telemetry.Visible=false;streamTelemetry=telemetry;connectionRail.Dock=DockStyle.Fill;connectionRail.Margin=Padding.Empty;
        telemetry.Controls.Add(connectionRail,0,0);performanceLabel.Text="";performanceLabel.Dock=DockStyle.Fill;performanceLabel.Font=new(Font.FontFamily,9.5f);performanceLabel.Margin=Padding.Empty;BindTheme(performanceLabel,p=>performanceLabel.ForeColor=p.Secondary);telemetry.Controls.Add(performanceLabel,1,0);
        // The bitrate takes a third column at the right of the statistics.
        telemetry.ColumnStyles[1].Width=43;telemetry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));telemetry.ColumnCount=3;bitrateLabel.Text="— Mbps";bitrateLabel.Dock=DockStyle.Fill;bitrateLabel.Font=new(Font.FontFamily,9.5f);bitrateLabel.Margin=Padding.Empty;BindTheme(bitrateLabel,p=>bitrateLabel.ForeColor=p.Secondary);telemetry.Controls.Add(bitrateLabel,2,0);
        // Once the bitrate column is added, the three statistics columns carry widths of 37, 43
        // and 20, which add up to 100.
        left.Controls.Add(telemetry,0,1);grid.Controls.Add(left,0,0);
        // The placeholder text depends on enablePlatformIntegration: "Checking…" when it is set
        // and "Not checked" otherwise. The label is wrapped by Metric under the "Virtual webcam"
        // caption and placed in column 2, which leaves column 1 empty as the spacer.
        deviceLabel.Text=enablePlatformIntegration?"Checking…":"Not checked";deviceLabel.Dock=DockStyle.Fill;deviceLabel.AutoEllipsis=true;deviceLabel.Font=new(Font.FontFamily,10);grid.Controls.Add(Metric("Virtual webcam",deviceLabel),2,0);
        panel.Controls.Add(grid);return panel;
    }
}
