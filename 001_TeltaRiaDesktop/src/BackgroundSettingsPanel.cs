/*
 * Builds and drives a settings panel for background replacement. The constructor lays out the
 * controls and wires their events, and each user change goes through Save. Every path ends in
 * RefreshState, which reads Selection again and pushes it back into the controls; while it runs,
 * the refreshing flag makes the change handlers ignore the events raised by its own assignments.
 * Image import and thumbnail loading finish off the UI thread and return to it through
 * InvokeAsync. The lifetime token, cancelled in Dispose, and the thumbnail generation counter make
 * late results drop out. Without actions the panel shows initial and disables its editing
 * controls.
 */
namespace TeltaRia.Desktop;

internal sealed class BackgroundSettingsPanel : UserControl, ISettingsThemeControl
{
    /// <summary>
    /// When null, the change handlers skip saving, Selection falls back to initial, and
    /// RefreshState disables every control that could edit settings.
    /// </summary>
    private readonly BackgroundSettingsActions? actions;
    /// <summary>
    /// Shown only while actions is null; once actions exists, Selection never reads it.
    /// </summary>
    private readonly BackgroundSettings initial;
    private readonly CheckBox enabled = new SettingsCheckBox
    {
        Name = "BackgroundEnabled",
        Text = "Replace my background",
        AutoSize = true,
        AccessibleDescription = "Use your selected image behind people in the live camera."
    };
    private readonly CheckBox keepChair = new SettingsCheckBox
    {
        Name = "BackgroundKeepChair",
        Text = "Keep my chair",
        AutoSize = true,
        AccessibleDescription = "Keep detected chairs with people when this computer replaces the background. Other visible chairs may also remain. Uses extra processing."
    };
    private readonly ComboBox processing = new SettingsComboBox
    {
        Name = "BackgroundProcessing",
        Width = 200,
        DropDownWidth = 200,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Background processing",
        AccessibleDescription = "Choose this computer or the experimental phone processor."
    };
    private readonly ComboBox quality = new SettingsComboBox
    {
        Name = "BackgroundQuality",
        Width = 250,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Background quality",
        AccessibleDescription = "Balanced uses less processing. High uses a more detailed portrait matte and needs a faster processor."
    };
    private readonly ComboBox processor = new SettingsComboBox
    {
        Name = "BackgroundProcessor",
        Width = 280,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Computer background processor",
        AccessibleDescription = "Automatic compares available processors for background detection. GPU uses graphics acceleration when available. CPU uses the computer processor for all background work."
    };
    private readonly ComboBox processingBuffer = new SettingsComboBox
    {
        Name = "BackgroundProcessingBuffer",
        Width = 250,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Processing buffer",
        AccessibleDescription = "Experimental computer processing buffer. Adds video delay to give background processing more time without changing camera quality. Choose 0, 25, or 50 milliseconds."
    };
    private readonly TableLayoutPanel root = SettingsLayout.Grid();
    private readonly PictureBox thumbnail = new()
    {
        Name = "BackgroundThumbnail",
        SizeMode = PictureBoxSizeMode.Zoom,
        Dock = DockStyle.Top,
        Height = 160,
        AccessibleName = "Selected background image"
    };
    private readonly Label filename, status, pending, error, phoneAvailability, processorHint;
    private readonly Button choose, remove, retry;
    /// <summary>
    /// Cancelled in Dispose. Pending imports and thumbnail loads check it after each await and drop
    /// their results once it is set.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private DesktopPalette palette;
    /// <summary>
    /// refreshing is true only inside RefreshState, so handlers do not save values that
    /// RefreshState itself assigned. importing is true while an image import is in flight; it
    /// blocks a second import and disables the import-related controls.
    /// </summary>
    private bool refreshing, importing;
    /// <summary>
    /// Asset id whose thumbnail is shown or loading; RefreshState reloads only when the selection's
    /// AssetId differs from it.
    /// </summary>
    private string? thumbnailId;
    /// <summary>
    /// Incremented on every thumbnail reload; a load that finishes with an older generation
    /// discards its bitmap instead of showing it.
    /// </summary>
    private long thumbnailGeneration;
    /// <summary>
    /// Read fresh on each use, so every handler builds on the latest stored settings rather than on
    /// what the controls currently display.
    /// </summary>
    internal BackgroundSettings Selection => actions?.ReadSettings() ?? initial;

    internal BackgroundSettingsPanel(BackgroundSettings initial, DesktopPalette palette, BackgroundSettingsActions? actions)
    {
        this.initial = initial;
        this.palette = palette;
        this.actions = actions;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Inherit;
        TabStop = false;
        DoubleBuffered = true;
        Controls.Add(root);
        SettingsLayout.Add(root, SettingsLayout.Heading("Virtual background", palette), 0, 0);
        SettingsLayout.Add(root, SettingsLayout.Copy("Choose where to replace your background. Changes are saved immediately.", palette));
        // Item order matters: index 1 means Phone in both the change handler and RefreshState,
        // which may remove or relabel this second item.
        processing.Items.AddRange(["Computer", "Phone (prototype)"]);
        SettingsLayout.Add(root, SettingsLayout.Copy("Process background on", palette), 12);
        SettingsLayout.Add(root, processing);
        SettingsLayout.Add(root, SettingsLayout.Copy("Phone processing needs the new Android prototype. It uses phone power and sends the selected image to your paired phone over your local connection.", palette));
        phoneAvailability = SettingsLayout.Copy("", palette);
        phoneAvailability.Name = "PhoneBackgroundAvailability";
        phoneAvailability.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(root, phoneAvailability);
        SettingsLayout.Add(root, enabled, 16);
        SettingsLayout.Add(root, keepChair, 12);
        SettingsLayout.Add(root, SettingsLayout.Copy("Experimental, computer processing only. Keeps detected chairs; other visible chairs may also remain. Uses extra processing.", palette));
        SettingsLayout.Add(root, SettingsLayout.Copy("Background quality", palette), 16);
        quality.Items.AddRange(["Balanced", "High (experimental)"]);
        SettingsLayout.Add(root, quality);
        SettingsLayout.Add(root, SettingsLayout.Copy("High uses a finer portrait matte for hair and edges. It needs more processing; camera resolution is preserved in both modes.", palette));
        SettingsLayout.Add(root, SettingsLayout.Copy("Computer background processor", palette), 16);
        // Index order matches the BackgroundProcessor cast in the change handler; RefreshState may
        // append a fourth Custom entry when the effective processor is value 3.
        processor.Items.AddRange(["Automatic (recommended)", "GPU when available", "CPU"]);
        SettingsLayout.Add(root, processor);
        processorHint = SettingsLayout.Copy("", palette);
        SettingsLayout.Add(root, processorHint);
        SettingsLayout.Add(root, SettingsLayout.Copy("Processing buffer", palette), 16);
        // The handler stores index × 25 as milliseconds, so index 2 saves 50 ms.
        processingBuffer.Items.AddRange(["0 ms (lowest delay)", "25 ms", "50 ms"]);
        SettingsLayout.Add(root, processingBuffer);
        Label bufferHint = SettingsLayout.Copy("Experimental, computer processing only. Adds a small video delay to give background processing more time. Camera quality is unchanged. Cannot repair long gaps or incorrect masks.", palette);
        bufferHint.Name = "BackgroundProcessingBufferHint";
        SettingsLayout.Add(root, bufferHint);
        pending = SettingsLayout.Copy("Applies when you resume your camera.", palette);
        pending.Name = "BackgroundPending"; pending.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(root, pending,8);
        SettingsLayout.Add(root, thumbnail, 16);
        filename = SettingsLayout.Copy("No image selected", palette);
        filename.Name = "BackgroundImageName";
        SettingsLayout.Add(root, filename, 8);
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty
        };
        choose = SettingsLayout.Button("Choose image…", palette, false);
        choose.Name = "ChooseBackgroundImage";
        remove = SettingsLayout.Button("Remove image", palette, false);
        remove.Name = "RemoveBackgroundImage";
        remove.AccessibleDescription = "Remove the selected image and turn off background replacement.";
        choose.Margin = new(0, 0, 8, 0); remove.Margin = Padding.Empty;
        buttons.Controls.Add(choose); buttons.Controls.Add(remove);
        SettingsLayout.Add(root, buttons, 12);
        SettingsLayout.Add(root, SettingsLayout.Copy(
            "PNG or JPEG, up to 20 MB and 16 megapixels. An app-owned copy is kept; moving the original file is fine. Remove image turns replacement off.",
            palette), 8);
        status = SettingsLayout.Copy("", palette);
        status.Name = "BackgroundStatus"; status.AccessibleRole = AccessibleRole.StatusBar;
        Panel statusHost = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new(0, 54)
        };
        statusHost.Controls.Add(status);
        SettingsLayout.Add(root, statusHost, 16);
        retry = SettingsLayout.Button("Retry", palette, false);
        retry.Name = "RetryBackground";
        SettingsLayout.Add(root, retry, 8);
        error = SettingsLayout.Copy("", palette);
        error.Name = "BackgroundError"; error.AccessibleRole = AccessibleRole.Alert;
        SettingsLayout.Add(root, error, 8);
        SettingsLayout.Add(root, SettingsLayout.Copy(
            "Replacement can miss edges or include room objects; it is not a privacy guarantee.", palette), 12);

        // Each handler copies Selection with one property changed, so other stored settings are
        // kept, and passes the copy to Save for validation.
        enabled.CheckedChanged += (_, _) =>
        { if (!refreshing && actions != null) Save(Selection with { Enabled = enabled.Checked }); };
        keepChair.CheckedChanged += (_, _) =>
        { if (!refreshing && actions != null) Save(Selection with { KeepChair = keepChair.Checked }); };
        quality.SelectedIndexChanged += (_, _) =>
        { if (!refreshing && actions != null) Save(Selection with { Quality = quality.SelectedIndex == 1 ? BackgroundQuality.High : BackgroundQuality.Balanced }); };
        // The range check drops -1 (no selection) and index 3, the Custom entry, so picking Custom
        // saves nothing.
        processor.SelectedIndexChanged += (_, _) =>
        { if (!refreshing && actions != null && processor.SelectedIndex is >= 0 and <= 2) Save(Selection.WithProcessor((BackgroundProcessor)processor.SelectedIndex)); };
        processingBuffer.SelectedIndexChanged += (_, _) =>
        { if (!refreshing && actions != null && processingBuffer.SelectedIndex is >= 0 and <= 2) Save(Selection with { BufferMilliseconds = processingBuffer.SelectedIndex * 25 }); };
        processing.SelectedIndexChanged += (_, _) =>
        { if (!refreshing && actions != null) Save(Selection with { Processing = processing.SelectedIndex == 1 ? BackgroundProcessing.Phone : BackgroundProcessing.Computer }); };
        choose.Click += async (_, _) =>
        {
            using OpenFileDialog picker = new() { Title = "Choose a virtual background", Filter = "PNG and JPEG images|*.png;*.jpg;*.jpeg", CheckFileExists = true, Multiselect = false };
            // The dialog is owned by the containing form; a cancelled dialog leaves the settings
            // untouched.
            if (picker.ShowDialog(FindForm()) == DialogResult.OK) await SelectImageAsync(picker.FileName);
        };
        // Clears the asset and turns replacement off in one save; the button is disabled while no
        // asset is selected.
        remove.Click += (_, _) => Save(Selection with { Enabled = false, AssetId = null, DisplayName = null });
        // The error is cleared before retrying so a stale message does not sit beside the new
        // status that RefreshState shows.
        retry.Click += (_, _) => { ClearError(); actions?.Retry(); RefreshState(); };
        // At this point the handle may not exist yet, so the thumbnail load is skipped here and
        // started by the RefreshState call in OnHandleCreated.
        RefreshState();
        SettingsTheme.Apply(this, palette, palette);
    }

    internal async Task SelectImageAsync(string path)
    {
        // Returning while importing keeps a second pick from starting a parallel import.
        if (importing || actions == null) return;
        // Setting importing and refreshing before the await shows "Importing image…" and disables
        // the controls for the whole import.
        importing = true; ClearError(); RefreshState();
        BackgroundSettings? imported = null; Exception? failure = null;
        // Because of ConfigureAwait(false), the code after the await may run off the UI thread,
        // hence InvokeAsync below. Cancellation is swallowed only when the panel's own token
        // caused it; any other exception is kept as failure and shown.
        try { imported = await actions.ImportImage(path, lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception caught) { failure = caught; }
        // Checking before InvokeAsync avoids marshalling onto a control that is already gone.
        if (IsDisposed || lifetime.IsCancellationRequested) return;
        await this.InvokeAsync(() =>
        {
            // Checked again on the UI thread, because disposal can happen between the background
            // check and this callback.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            importing = false;
            // importing is cleared first so Save's RefreshState re-enables the controls. Only
            // AssetId and DisplayName are merged into the current Selection, so settings changed
            // during the import are kept.
            if (failure != null) ShowError("Image could not be imported: " + failure.Message);
            else if (imported != null) Save(Selection with { AssetId = imported.AssetId, DisplayName = imported.DisplayName });
            RefreshState();
        });
    }

    private void Save(BackgroundSettings selection)
    {
        ClearError();
        // The phone check runs first. Once problem is set, ??= skips Validate and SetSettings, so
        // an unavailable phone also stores nothing.
        string? problem = selection.Enabled && selection.Processing == BackgroundProcessing.Phone
            ? actions?.PhoneUnavailableReason?.Invoke() : null;
        // The image is always required, so enabling replacement without an image is reported as a
        // problem and nothing is stored.
        problem ??= selection.Validate(requireSelectionForEnable: true) ?? actions?.SetSettings(selection);
        // RefreshState then reads the stored settings again, so a change that was not stored
        // visibly reverts in the controls.
        if (problem != null)
        {
            ShowError(problem);
        }
        RefreshState();
    }

    internal void RefreshState()
    {
        if (IsDisposed) return;
        // Every control assignment below may raise its change event; this flag makes those
        // handlers return without saving.
        refreshing = true;
        // Layout is suspended so adding or removing items and toggling visibility triggers one
        // layout pass in finally.
        root.SuspendLayout();
        try
        {
            BackgroundSettings selection = Selection;
            string? phoneProblem = actions?.PhoneUnavailableReason?.Invoke();
            bool technicalPhone = selection.Processing == BackgroundProcessing.Phone;
            // The Phone item stays while phone processing is available, or while the stored
            // setting is already Phone, so index 1 remains valid. Example: phone unavailable and
            // Computer stored means the item is removed and only Computer is offered.
            bool showPhone = phoneProblem == null || technicalPhone;
            if (!showPhone && processing.Items.Count == 2) processing.Items.RemoveAt(1);
            if (showPhone && processing.Items.Count == 1) processing.Items.Add("Phone (prototype)");
            // Relabelling to "Phone (unavailable)" tells the user why a stored Phone choice cannot
            // run; the label is only written when it differs.
            if (showPhone) { string label = phoneProblem == null ? "Phone (prototype)" : "Phone (unavailable)"; if (!Equals(processing.Items[1], label)) processing.Items[1] = label; }
            int selected = technicalPhone ? 1 : 0;
            if (processing.SelectedIndex != selected) processing.SelectedIndex = selected;
            processing.Enabled = actions != null && !importing && (phoneProblem == null || technicalPhone);
            enabled.Checked = selection.Enabled;
            // With Phone stored but unavailable, the checkbox stays enabled only while checked, so
            // replacement can be turned off but not back on. Example: Phone, Enabled false and a
            // problem reason leave it disabled.
            enabled.Enabled = actions != null && (!technicalPhone || selection.Enabled || phoneProblem == null);
            keepChair.Checked = selection.KeepChair;
            // Chair keeping, quality, processor and buffer apply only to computer processing, so
            // Phone disables them.
            keepChair.Enabled = actions != null && !technicalPhone && !importing;
            int qualityIndex = selection.Quality == BackgroundQuality.High ? 1 : 0;
            if (quality.SelectedIndex != qualityIndex) quality.SelectedIndex = qualityIndex;
            quality.Enabled = processor.Enabled = processingBuffer.Enabled = actions != null && !technicalPhone && !importing;
            // Only 25 and 50 have their own entries; any other stored value, such as 10, displays
            // as index 0.
            int bufferIndex = selection.BufferMilliseconds is 25 or 50 ? selection.BufferMilliseconds / 25 : 0;
            if (processingBuffer.SelectedIndex != bufferIndex) processingBuffer.SelectedIndex = bufferIndex;
            int processorIndex = (int)selection.EffectiveProcessor;
            // The Custom entry must exist before SelectedIndex is set to 3, and is removed again
            // once a standard processor is in effect.
            if (processorIndex == 3 && processor.Items.Count == 3)
                processor.Items.Add("Custom (saved settings)");
            if (processorIndex != 3 && processor.Items.Count == 4)
                processor.Items.RemoveAt(3);
            if (processor.SelectedIndex != processorIndex) processor.SelectedIndex = processorIndex;
            // The default arm covers the Custom value 3.
            var processorText = selection.EffectiveProcessor switch
            {
                BackgroundProcessor.Automatic => "Tests CPU and available GPUs for background detection, then compares CPU and GPU blending for the current frame size. First preparation takes longer; quality and camera resolution stay as selected.",
                BackgroundProcessor.Gpu => "Uses graphics acceleration for background detection and blending when available, with CPU fallback. Quality and camera resolution stay as selected.",
                BackgroundProcessor.Cpu => "Uses the CPU for background detection and blending. High quality may need more processing time; camera resolution stays as selected.",
                _ => "Keeps your previously saved processor choices. Choose Automatic, GPU or CPU to use one setting for background processing."
            };
            if (processorHint.Text != processorText) processorHint.Text = processorText;
            string availability = phoneProblem == null ? "" : "Phone processing unavailable: " + phoneProblem;
            // Announcing only when the text changes keeps repeated refreshes from reading the same
            // message again.
            if (phoneAvailability.Text != availability) { phoneAvailability.Text = availability; SettingsLayout.Announce(phoneAvailability); }
            phoneAvailability.Visible = phoneProblem != null;
            choose.Enabled = actions != null && !importing;
            choose.Text = importing ? "Importing image…" : "Choose image…";
            remove.Enabled = actions != null && selection.AssetId != null && !importing;
            filename.Text = selection.DisplayName ?? "No image selected";
            thumbnail.Visible = selection.AssetId != null;
            thumbnail.AccessibleDescription = selection.DisplayName ?? "Choose an image on your computer.";
            // ReadPending must return true to show the notice; a null result or missing actions
            // hides it.
            pending.Visible = actions?.ReadPending() == true;
            RefreshStatus();
            // Reloading needs a handle because the load returns through InvokeAsync. The old image
            // is detached before disposal so the PictureBox never paints a disposed bitmap, and
            // the new generation makes any load still running for the previous asset discard its
            // result.
            if (IsHandleCreated && thumbnailId != selection.AssetId)
            {
                thumbnailId = selection.AssetId; long generation = ++thumbnailGeneration;
                Image? old = thumbnail.Image; thumbnail.Image = null; old?.Dispose();
                string? id = selection.AssetId; if (id != null && actions != null) _ = LoadThumbnailAsync(id, generation);
            }
        }
        finally { root.ResumeLayout(true); refreshing = false; }
    }

    internal void RefreshStatus()
    {
        if (IsDisposed) return;
        BackgroundSettings selection = Selection;
        // Priority is importing, then the status from actions, then a default based on Enabled.
        string text = importing ? "Preparing your image…" : actions?.ReadStatus() ?? (selection.Enabled ? "Waiting for the camera." : "Background replacement is off.");
        if (status.Text != text) { status.Text = text; SettingsLayout.Announce(status); }
        // Retry appears only when replacement is on and a stored Phone choice is not blocked. A
        // missing CanRetry delegate yields null, and null != false, so retry is allowed in that
        // case.
        retry.Visible = selection.Enabled && !(selection.Processing == BackgroundProcessing.Phone && actions?.PhoneUnavailableReason?.Invoke() != null) && actions?.CanRetry?.Invoke() != false;
        retry.Enabled = actions != null && !importing;
    }

    private async Task LoadThumbnailAsync(string id, long generation)
    {
        Bitmap? image = null;
        try
        {
            // The bitmap is loaded on a worker thread; the token only prevents the work from
            // starting after cancellation.
            image = await Task.Run(() => actions!.LoadThumbnail(id), lifetime.Token).ConfigureAwait(false);
            if (IsDisposed || lifetime.IsCancellationRequested) { image?.Dispose(); return; }
            // loaded is captured for the callback, and image is cleared once ownership passes to
            // the PictureBox, so the catch blocks never dispose a bitmap that is on screen.
            Bitmap? loaded = image;
            await this.InvokeAsync(() =>
            {
                // A newer reload or disposal means this bitmap is no longer wanted, so it is
                // disposed here.
                if (IsDisposed || generation != thumbnailGeneration) { loaded?.Dispose(); image = null; return; }
                Image? old = thumbnail.Image; thumbnail.Image = loaded; image = null; old?.Dispose();
            });
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { image?.Dispose(); }
        catch (Exception problem)
        {
            // The error is shown only if this load is still the current generation, so a failure
            // for a replaced asset stays silent.
            image?.Dispose();
            if (!IsDisposed && !lifetime.IsCancellationRequested)
                await this.InvokeAsync(() =>
                {
                    if (generation == thumbnailGeneration && !IsDisposed)
                        ShowError("Image preview unavailable: " + problem.Message);
                });
        }
    }

    private void ShowError(string message)
    {
        // The colour is set on every show because the palette may have changed since the label was
        // created.
        error.ForeColor = palette.Error; error.Text = message; error.Visible = true;
        SettingsLayout.Announce(error);
    }

    private void ClearError() { error.Text = ""; error.Visible = false; }
    /// <summary>
    /// Stores the palette so later ShowError calls use the current error colour.
    /// </summary>
    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Surface; ForeColor = value.Text;
        thumbnail.BackColor = value.Input; error.ForeColor = value.Error;
    }
    /// <summary>
    /// This second refresh runs once a handle exists, which lets the thumbnail load that the
    /// constructor skipped start.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RefreshState(); }
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            // Cancelling first makes in-flight imports and loads drop their results; the token
            // source is disposed only after that, and the thumbnail is detached before it is
            // disposed.
            lifetime.Cancel();
            Image? image = thumbnail.Image; thumbnail.Image = null; image?.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
