using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm
{
	private void OpenProcessingDebugFolder()
	{
		try
		{
			if (Directory.Exists(ProcessingDebugDirectory))
			{
				ProcessStartInfo startInfo = new(ProcessingDebugDirectory)
				{
					UseShellExecute = true
				};
				using Process? folder = Process.Start(startInfo);
			}
		}
		catch (Exception)
		{
			MessageBox.Show(activeSettingsDialog ?? this,
				"The log folder could not be opened. Try again after the capture finishes.",
				"Processing debug capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	internal Task AutoDiscoverAsync() => autoDiscovery && string.IsNullOrWhiteSpace(addressInput.Text)
		? FindPhoneAsync(automatic: true)
		: Task.CompletedTask;

	private void CancelDiscovery()
	{
		// The field is cleared before cancelling so that FindPhoneAsync's finally sees no active
		// search and can re-enable Find.
		CancellationTokenSource? cancellation = discoveryCancellation;
		discoveryCancellation = null;
		cancellation?.Cancel();
	}

	internal async Task FindPhoneAsync(bool automatic = false)
	{
		if (discoveryCancellation is not null || client is not null || isConnected || disconnecting ||
			applyingCaptureSettings || recoveryCancellation is not null || exitRequested || IsDisposed)
			return;
		using CancellationTokenSource cancellation = new();
		discoveryCancellation = cancellation;
		(string address, string port, string code) original = (addressInput.Text, portInput.Text, codeInput.Text);
		scanButton.Enabled = false;
		scanButton.Text = "Searching…";
		SetStatus("Looking for phones sharing TeltaRia on your Wi-Fi…");
		try
		{
			IReadOnlyList<DiscoveredPhone> phones = await discoverPhones(cancellation.Token);
			// Discovery may return results even though it was cancelled. The exception is
			// swallowed below.
			cancellation.Token.ThrowIfCancellationRequested();
			if (IsDisposed || exitRequested || client is not null || isConnected) return;
			if (original != (addressInput.Text, portInput.Text, codeInput.Text))
			{
				SetStatus("Your connection details changed. Press Find to search again.");
				return;
			}
			if (phones.Count == 0)
			{
				SetStatus("No phone found. Start Wi-Fi sharing on your phone and enable discovery, or enter its IP address.");
				return;
			}
			// Automatic discovery never opens the picker; only an explicit Find lets the user
			// choose.
			if (automatic && phones.Count > 1)
			{
				SetStatus("Several phones found. Press Find to choose your phone.");
				return;
			}
			DiscoveredPhone? selection = phones.Count == 1 ? phones[0] : ChooseDiscoveredPhone(phones);
			// The picker is modal, so connection state may have changed while it was open.
			if (selection is not { } phone || cancellation.IsCancellationRequested || IsDisposed || client is not null || exitRequested) return;
			addressInput.Text = phone.Address;
			portInput.Text = phone.Port.ToString();
			RememberPhoneIdentity(phone.Address, phone.Port, phone.DeviceId);
			// A complete pairing code is six characters; otherwise the user is prompted to enter
			// it.
			SetStatus(codeInput.Text.Length == 6
				? $"Found {phone.Name}. Press Connect when ready."
				: $"Found {phone.Name}. Enter the pairing code shown on your phone.");
			codeInput.Focus();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception error) when (error is System.Net.NetworkInformation.NetworkInformationException or System.Net.Sockets.SocketException or IOException or InvalidOperationException)
		{
			if (!IsDisposed && !exitRequested && !cancellation.IsCancellationRequested)
				SetStatus("Search could not finish. You can still enter the phone's IP address and pairing code.", error: true);
		}
		finally
		{
			// Cleared only if still ours. After a cancel, a newer search may already have stored
			// its own source.
			if (ReferenceEquals(discoveryCancellation, cancellation)) discoveryCancellation = null;
			if (!IsDisposed && !Disposing)
			{
				scanButton.Text = "Find";
				scanButton.Enabled = discoveryCancellation is null && client is null && !isConnected && !disconnecting
					&& !applyingCaptureSettings && !exitRequested && recoveryCancellation is null;
			}
		}
	}

	private DiscoveredPhone? ChooseDiscoveredPhone(IReadOnlyList<DiscoveredPhone> phones)
	{
		using PhonePickerDialog dialog = new(phones, palette);
		return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Selection : null;
	}

	private void SendFeedback()
	{
		if (MessageBox.Show(this,
			"Send feedback or report an issue to feedback@teltaria.example?\n\nTeltaRia opens your email app with a new message. For an issue, describe what you did, what happened and which app you used the camera in. Your TeltaRia and Windows versions and camera format are filled in so you can review them. Nothing is sent until you press Send.",
			"Feedback or report an issue", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
		string body = TeltaRia.Desktop.Feedback.Body(typeof(MainForm).Assembly.GetName().Version, Environment.OSVersion.Version,
			cameraFormatMode, CameraFormatState());
		try
		{
			using Process? mail = Process.Start(new ProcessStartInfo(TeltaRia.Desktop.Feedback.MailtoUri(body))
			{ UseShellExecute = true });
		}
		catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			bool copied = false;
			// The clipboard can be held by another process; the message then gives only the
			// address.
			try { Clipboard.SetText("feedback@teltaria.example"); copied = true; }
			catch (ExternalException) { }
			MessageBox.Show(this,
				"No email app is set up on this PC. Write to feedback@teltaria.example" + (copied ? "; the address was copied to the clipboard." : "."),
				"Feedback or report an issue", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	internal Task PauseCacheReady { get; private set; }

	private void InitializeFreezeHotkey()
	{
		if (!enablePlatformIntegration) return;
		freezeHotkey = new GlobalFreezeHotkey(Handle);
		if (!freezeHotkey.TrySet(freezeSettings))
		{
			SetStatus("The freeze shortcut is unavailable. Choose another in Settings → Camera pause.", true);
		}
	}

	protected override void OnHandleDestroyed(EventArgs e)
	{
		// The hotkey was registered against this handle, so it is released before the handle goes.
		freezeHotkey?.Dispose();
		freezeHotkey = null;
		base.OnHandleDestroyed(e);
	}

	internal string? SaveFreezeSettings(FreezeSettings settings)
	{
		return SavePreferences(ReadSettings() with { Freeze = settings }, true);
	}

	private void UpdateFreezeShortcutLabel()
	{
		trayFreezeItem.ShortcutKeyDisplayString = freezeSettings.HotkeyEnabled ? freezeSettings.ShortcutLabel : "";
		deviceToolTip.SetToolTip(freezeButton, "Pause the webcam using your chosen content; resume to return to the camera."
			+ (freezeSettings.HotkeyEnabled
				? $" Global shortcut: {freezeSettings.ShortcutLabel}."
				: " Set a global shortcut with the settings cogwheel."));
	}

	internal bool CameraFrozen => isFrozen;

	internal void ToggleFreeze()
	{
		// While recovery output runs without a client, the freeze control ends recovery instead of
		// toggling the pause.
		if (recoveryOutputActive && client is null)
		{
			CancelRecovery();
			DisconnectAsync(clearPairing: false);
			return;
		}
		if (client is null || !isConnected || !webcamSharing || disconnecting || exitRequested) return;
		// isFrozen and the background pause change under cropFrameGate so frame publishers never
		// see one without the other.
		lock (cropFrameGate)
		{
			automaticRecoveryPause = false;
			isFrozen = !isFrozen;
			if (isFrozen)
			{
				PauseBackground();
			}
			else
			{
				ResumeBackground();
			}
			DiscardPendingPreview();
		}
		if (isFrozen)
		{
			StartPauseContent();
		}
		else
		{
			StopPauseVideo();
			UpdateZoomLabel();
			SetStatus("Resuming live video");
		}
		freezeButton.Text = isFrozen ? "Resume video" : "Freeze video";
		freezeButton.BackColor = isFrozen ? Color.FromArgb(46, 83, 88) : Graphite;
		liveDot.BackColor = isFrozen ? Amber : Teal;
		liveTextLabel.Text = isFrozen ? "Paused" : "Online";
		UpdateTrayActions();
		UpdatePauseControls();
	}

	private void StartPauseContent()
	{
		StopPauseVideo();
		SetStatus("Frozen · holding the last frame");
		if (freezeSettings.Content == FreezeContent.Live)
		{
			PublishCropOutput();
			RefreshFrozenPreview();
			return;
		}
		// Pause art is inherently full-frame. Its own crop must not remain compounded on top of
		// the captured pixels that are now being displayed.
		preview.Zoom = 1;
		Size size = (connectionSettings?.Resolution ?? SelectedResolution).Dimensions();
		if (pauseCache is null)
		{
			if (automaticRecoveryPause)
			{
				PublishCropOutput();
				RefreshFrozenPreview();
			}
			else if (pauseCacheError is { } loadFailure)
			{
				PauseContentFailed(loadFailure);
			}
			else
			{
				SetStatus("Paused · preparing your cached content…");
			}
			return;
		}
		try
		{
			// Two clones: pauseImage stays with the form, and the second is owned and disposed by
			// PublishPauseFrame.
			pauseImage = (Bitmap)pauseCache.FirstFrame.Clone();
			PublishPauseFrame((Bitmap)pauseImage.Clone());
			if (freezeSettings.Content == FreezeContent.Image)
			{
				SetStatus("Paused · showing your image");
			}
			else
			{
				LoopingPauseVideo loop = new();
				pauseVideo = loop;
				loop.Start(pauseCache.Data, size,
					bitmap => { lock (cropFrameGate) { if (ReferenceEquals(pauseVideo, loop)) PublishPauseFrame(bitmap); else bitmap.Dispose(); } },
					error => SafeUi(() => { if (ReferenceEquals(pauseVideo, loop) && isFrozen) PauseContentFailed(error); }));
				SetStatus("Paused · playing your video (muted)");
			}
		}
		catch (Exception error)
		{
			PauseContentFailed(error);
		}
	}

	private void EnsurePauseCacheSize(StreamResolution resolution)
	{
		// Only file-based pause content depends on output size; it is re-decoded from the same
		// bytes when the resolution changes.
		if (freezeSettings.Content != FreezeContent.Live && pauseCacheSize != resolution.Dimensions())
			ReloadPauseCache(preserveBytes: true, resolution: resolution);
	}

	private void ReloadPauseCache(bool preserveBytes = false, StreamResolution? resolution = null)
	{
		StopPauseVideo();
		// Bytes are taken before the old cache is disposed so a resolution change can re-decode
		// them without reading the source again.
		byte[]? data = preserveBytes ? pauseCache?.Data : null;
		pauseCache?.Dispose();
		pauseCache = null;
		pauseCacheError = null;
		// Each reload takes a new generation; only the latest may publish its cache.
		int generation = Interlocked.Increment(ref pauseCacheGeneration);
		FreezeSettings selected = freezeSettings;
		pauseCacheSize = (resolution ?? connectionSettings?.Resolution ?? SelectedResolution).Dimensions();
		Size size = pauseCacheSize;
		if (selected.Content == FreezeContent.Live)
		{
			PauseCacheReady = Task.CompletedTask;
			return;
		}
		PauseCacheReady = Task.Run(async () =>
		{
			// Only one selected source is decoded at a time; replaced sources are disposed before
			// the next publication.
			await pauseCacheLoadGate.WaitAsync().ConfigureAwait(false);
			try
			{
				// Checked before decoding so a superseded request skips the work; the generation
				// can still change during Load, hence the second check on the UI thread.
				if (generation != Volatile.Read(ref pauseCacheGeneration)) return;
				PauseMediaCache? loaded = null;
				Exception? failure = null;
				try { loaded = PauseMediaCache.Load(selected, size, data); }
				catch (Exception error) { failure = error; }
				SafeUi(() =>
				{
					// A newer reload or DisposePauseCache bumped the generation while decoding, so
					// this result is stale and must be disposed rather than published.
					if (generation != pauseCacheGeneration)
					{
						loaded?.Dispose();
						return;
					}
					pauseCache = loaded;
					pauseCacheError = failure;
					if (failure is not null && !isFrozen) SetStatus($"Pause content could not be cached: {failure.Message}", error: true);
					if (isFrozen) StartPauseContent();
				}, () => loaded?.Dispose());
			}
			finally
			{
				pauseCacheLoadGate.Release();
			}
		});
	}

	private void DisposePauseCache()
	{
		// Bumping the generation makes any load still in flight discard its result.
		Interlocked.Increment(ref pauseCacheGeneration);
		pauseCache?.Dispose();
		pauseCache = null;
	}

	private void PauseContentFailed(Exception error)
	{
		SetStatus($"Still paused. Could not load your pause content: {error.Message}", error: true);
	}

	private void PublishPauseFrame(Bitmap bitmap)
	{
		lock (cropFrameGate)
		{
			// Frames that arrive after resume or disconnect are dropped. The && binds tighter than
			// ||, so output continues without a client only while recovery output is active.
			if (!isFrozen || !webcamSharing || client is null && !recoveryOutputActive)
			{
				bitmap.Dispose();
				return;
			}
			// Keeps an unmirrored copy in pauseMirrorSource, which ToggleMirror and
			// RefreshFrozenPreview reuse. The bitmap itself is then flipped for output.
			FrameMirror.Render(bitmap, new RectangleF(0, 0, bitmap.Width, bitmap.Height), false, ref pauseMirrorSource);
			if (mirrored) bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
			frameBuffer?.Write(bitmap);
			if (previewHidden || previewSuspended)
			{
				bitmap.Dispose();
				return;
			}
			// Ownership of the bitmap passes to pendingPreview; an older preview that was not yet
			// shown is disposed.
			Interlocked.Exchange(ref pendingPreview, bitmap)?.Dispose();
			pendingPreviewEpoch = previewEpoch;
			pendingPreviewProcessed = false;
			pendingPreviewCropApplied = true;
			pendingPreviewNormalizedCrop = null;
			pendingPreviewCropViewGeneration = null;
			pendingPreviewValidation = null;
			SchedulePreviewUpdate();
		}
	}

	private void StopPauseVideo()
	{
		lock (cropFrameGate)
		{
			LoopingPauseVideo? video = pauseVideo;
			pauseVideo = null;
			video?.Dispose();
			pauseImage?.Dispose();
			pauseImage = null;
			pauseMirrorSource?.Dispose();
			pauseMirrorSource = null;
		}
	}

	/// <summary>
	/// Zoom, pan and rotation apply only to the held camera frame; pause art is always full-frame.
	/// </summary>
	private bool CanAdjustView => !isFrozen || freezeSettings.Content == FreezeContent.Live;

	private void UpdatePauseControls()
	{
		rotateButton.Enabled = CanAdjustView;
		RefreshCameraSettings();
		if (!CanAdjustView)
		{
			panning = false;
			preview.Capture = false;
		}
		preview.Cursor = CanAdjustView && zoom > 1 ? Cursors.SizeAll : Cursors.Default;
	}

	private void RefreshFrozenPreview()
	{
		if (!isFrozen || previewHidden || previewSuspended) return;
		Bitmap? shown = null;
		bool backgroundOutput = false;
		bool cropApplied = true;
		lock (cropFrameGate)
		{
			if (pauseMirrorSource is not null)
			{
				shown = (Bitmap)pauseMirrorSource.Clone();
				if (mirrored)
					shown.RotateFlip(RotateFlipType.RotateNoneFlipX);
			}
			else if (pauseImage is not null)
			{
				shown = (Bitmap)pauseImage.Clone();
				if (mirrored)
				{
					shown.RotateFlip(RotateFlipType.RotateNoneFlipX);
				}
			}
			else if (heldMirrorBitmap is not null && freezeSettings.Content == FreezeContent.Live)
			{
				shown = (Bitmap)HeldBitmapView().Clone();
				backgroundOutput = true;
			}
			else if (heldBackgroundOutput is not null && freezeSettings.Content == FreezeContent.Live)
			{
				DecodedVideoFrame heldOutput = MirrorOutput(HeldBackgroundView());
				shown = Nv12PreviewRenderer.ToBitmap(heldOutput);
				shown.RotateFlip(RotationTransform(heldOutput.RotationDegrees));
				backgroundOutput = true;
			}
			else if (freezeSettings.Content == FreezeContent.Live && !BackgroundOwnsOutput)
			{
				// The raw source is shown here, so the preview control must apply the crop itself.
				cropApplied = false;
				if (cropSourceBitmap is not null)
				{
					shown = (Bitmap)cropSourceBitmap.Clone();
				}
				else if (cropSourceFrame is { } frame)
				{
					shown = Nv12PreviewRenderer.ToBitmap(frame);
					shown.RotateFlip(RotationTransform(frame.RotationDegrees));
				}
				UpdateZoomLabel();
			}
		}
		if (shown is null) return;
		preview.ProcessedPreview = backgroundOutput;
		preview.CropApplied = cropApplied;
		preview.NormalizedCrop = null;
		Image? previous = preview.Image;
		preview.Image = shown;
		previous?.Dispose();
	}

	private bool HasHeldScene => heldBackgroundOutput is not null || heldMirrorBitmap is not null;

	internal bool CameraMirrored => mirrored;

	internal void ToggleMirror()
	{
		lock (cropFrameGate)
		{
			mirrored = !mirrored;
			InvalidateBackgroundPreview(true);
			lastPreviewAt = 0;
			if (isFrozen && freezeSettings.Content != FreezeContent.Live)
			{
				if (pauseMirrorSource is not null)
				{
					PublishPauseFrame((Bitmap)pauseMirrorSource.Clone());
				}
			}
			else
			{
				PublishCropOutput();
				if (isFrozen)
				{
					RefreshFrozenPreview();
				}
				else if (!mirrored && !BackgroundOwnsOutput)
				{
					RefreshUnmirroredPreview();
				}
			}
		}
		UpdateMirrorButton();
		if (enablePlatformIntegration || settingsFilePath is not null)
		{
			try
			{
				// Settings are re-read so that only Mirror changes and other saved preferences are
				// kept.
				AppSettings current = AppSettings.Load(settingsFilePath) with { Mirror = mirrored };
				current.Save(settingsFilePath);
			}
			catch (Exception error)
			{
				SetStatus($"Mirror changed, but could not be saved: {error.Message}", error: true);
			}
		}
	}

	private void UpdateMirrorButton()
	{
		mirrorButton.Text = mirrored ? "Unmirror" : "Mirror";
		mirrorButton.AccessibleName = mirrored ? "Unmirror camera" : "Mirror camera";
		mirrorButton.AccessibleDescription = $"Mirror is {(mirrored ? "on" : "off")}. Flip both preview and webcam horizontally. Remembered for next time.";
		deviceToolTip.SetToolTip(mirrorButton, mirrorButton.AccessibleDescription);
	}

	private DecodedVideoFrame MirrorOutput(DecodedVideoFrame frame) => FrameMirror.Apply(frame, mirrored, ref mirrorPixels);

	private void PublishMirroredBitmap(Bitmap source)
	{
		RectangleF crop = DigitalZoom.Crop(source.Width, source.Height, zoom, focusX, focusY);
		Bitmap output = FrameMirror.Render(source, crop, mirrored, ref mirroredBitmap);
		frameBuffer?.Write(output);
		if (previewHidden || previewSuspended || isFrozen) return;
		long now = Stopwatch.GetTimestamp();
		// Webcam output is written at full rate above; only the preview is throttled to one frame
		// per 50 ms.
		if (Stopwatch.GetElapsedTime(lastPreviewAt, now) < TimeSpan.FromMilliseconds(50)) return;
		lastPreviewAt = now;
		// Longest side capped at 640 and never enlarged. A 1920×1080 source gives scale 1/3, so
		// 640×360.
		double previewScale = Math.Min(1, 640d / Math.Max(source.Width, source.Height));
		int previewWidth = Math.Max(2, (int)Math.Round(source.Width * previewScale));
		int previewHeight = Math.Max(2, (int)Math.Round(source.Height * previewScale));
		Bitmap preview = new(previewWidth, previewHeight, PixelFormat.Format32bppArgb);
		using (Graphics graphics = Graphics.FromImage(preview)) graphics.DrawImage(source, new Rectangle(0, 0, previewWidth, previewHeight));
		if (mirrored) preview.RotateFlip(RotateFlipType.RotateNoneFlipX);
		RectangleF normalizedCrop = new(crop.X / source.Width, crop.Y / source.Height, crop.Width / source.Width, crop.Height / source.Height);
		// Mirror the crop rectangle. X 0.1 with width 0.5 has its right edge at 0.6, so the new X
		// is 0.4.
		if (mirrored) normalizedCrop.X = 1f - normalizedCrop.Right;
		QueueWideProcessedPreview(preview, previewEpoch, normalizedCrop, Volatile.Read(ref cropViewGeneration), () => !BackgroundOwnsOutput);
	}

	private void ScheduleMirroredSourcePreview(DecodedVideoFrame source, long epoch)
	{
		if (previewHidden || previewSuspended || isFrozen) return;
		long now = Stopwatch.GetTimestamp();
		if (Stopwatch.GetElapsedTime(lastPreviewAt, now) < TimeSpan.FromMilliseconds(50)) return;
		// If a conversion is already running, the frame is skipped rather than queued.
		// lastPreviewAt is set only after the flag is taken.
		if (Interlocked.CompareExchange(ref previewConversionInFlight, 1, 0) != 0) return;
		lastPreviewAt = now;
		try
		{
			var previewFrame = BackgroundWidePreviewRenderer.RenderSource(source, BackgroundGeometry.Crop(source, zoom, focusX, focusY), mirrored);
			QueueWideProcessedPreview(previewFrame.Image, epoch, previewFrame.NormalizedCrop, Volatile.Read(ref cropViewGeneration), () => !BackgroundOwnsOutput);
		}
		finally { Interlocked.Exchange(ref previewConversionInFlight, 0); }
	}

	private void RefreshUnmirroredPreview()
	{
		if (previewHidden || previewSuspended) return;
		Bitmap? shown = null;
		if (cropSourceFrame is { } frame)
		{
			shown = Nv12PreviewRenderer.ToBitmap(frame);
			shown.RotateFlip(RotationTransform(frame.RotationDegrees));
		}
		else if (cropSourceBitmap is not null)
		{
			shown = (Bitmap)cropSourceBitmap.Clone();
		}
		if (shown is not null) QueuePreview(shown, previewEpoch, false);
	}

	private void CaptureHeldScene()
	{
		// The scene is captured once and kept until ReleaseHeldMirrorScene.
		if (HasHeldScene) return;
		DecodedVideoFrame? output = lastBackgroundOutput;
		(double Zoom, double FocusX, double FocusY)? outputView = output is not null ? lastBackgroundOutputView : null;
		if (output is null && cropSourceBitmap is not null)
		{
			if (mirrored && mirroredBitmap is not null)
			{
				heldMirrorBitmap = (Bitmap)mirroredBitmap.Clone();
				// mirroredBitmap holds mirrored output; flipping it back stores the held scene
				// unmirrored so HeldBitmapView can apply the current mirror state.
				heldMirrorBitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
			}
			else
			{
				Bitmap unmirrored = DigitalZoom.Apply(cropSourceBitmap, zoom, focusX, focusY);
				try
				{
					heldMirrorBitmap = (Bitmap)unmirrored.Clone();
				}
				finally
				{
					// DigitalZoom.Apply can hand back cropSourceBitmap itself, which must not be
					// disposed here.
					if (!ReferenceEquals(unmirrored, cropSourceBitmap)) unmirrored.Dispose();
				}
			}
		}
		if (output is null && heldMirrorBitmap is null) return;
		// Nv12 is copied so later reuse of the live frame's buffer cannot alter the held scene.
		if (output is not null) heldBackgroundOutput = output with { Nv12 = (byte[])output.Nv12.Clone() };
		heldBackgroundZoom = outputView?.Zoom ?? zoom;
		heldBackgroundFocusX = outputView?.FocusX ?? focusX;
		heldBackgroundFocusY = outputView?.FocusY ?? focusY;
		heldBackgroundRotation = rotationDegrees;
		// The held output was produced with its own view, so the current view adopts it. Bumping
		// cropViewGeneration invalidates previews queued with the old crop.
		if (outputView is { } heldView)
		{
			zoom = heldView.Zoom;
			focusX = heldView.FocusX;
			focusY = heldView.FocusY;
			cropViewGeneration++;
			UpdateZoomLabel();
		}
	}

	private Bitmap HeldBitmapView()
	{
		Bitmap source = heldMirrorBitmap!;
		// Rotation since the scene was held, kept in 0..359; the +360 keeps the result
		// non-negative. Current 90 and held 270 give (90 − 270 + 360) % 360 = 180.
		int rotation = (rotationDegrees - heldBackgroundRotation + 360) % 360;
		Bitmap image = source;
		if (rotation != 0)
		{
			// The rotated copy is cached and rebuilt only when the rotation delta changes, not on
			// every frame.
			if (heldRotatedBitmap is null || heldBitmapRotation != rotation)
			{
				heldRotatedBitmap?.Dispose();
				heldRotatedBitmap = (Bitmap)source.Clone();
				heldRotatedBitmap.RotateFlip(RotationTransform(rotation));
				heldBitmapRotation = rotation;
			}
			image = heldRotatedBitmap;
		}
		// Map the held focus point into the rotated bitmap's coordinates so the comparison with
		// the current focus uses the same axes.
		var (x, y) = rotation switch
		{
			90 => (1 - heldBackgroundFocusY, heldBackgroundFocusX),
			180 => (1 - heldBackgroundFocusX, 1 - heldBackgroundFocusY),
			270 => (heldBackgroundFocusY, 1 - heldBackgroundFocusX),
			_ => (heldBackgroundFocusX, heldBackgroundFocusY)
		};
		// The held bitmap already covers 1/heldBackgroundZoom of the frame, so only the extra zoom
		// is applied, never below 1, and focus offsets are scaled by the held zoom. With a held
		// zoom of 2, a current zoom of 3 and focusX 0.6 against a held 0.5, the crop uses zoom 1.5
		// and centre 0.5 + 0.1 × 2 = 0.7.
		RectangleF crop = DigitalZoom.Crop(image.Width, image.Height, Math.Max(1, zoom / heldBackgroundZoom), 0.5 + (focusX - x) * heldBackgroundZoom, 0.5 + (focusY - y) * heldBackgroundZoom);
		return FrameMirror.Render(image, crop, mirrored, ref heldBitmapOutput);
	}

	private void ReleaseHeldMirrorScene()
	{
		heldMirrorBitmap?.Dispose();
		heldMirrorBitmap = null;
		heldRotatedBitmap?.Dispose();
		heldRotatedBitmap = null;
		heldBitmapOutput?.Dispose();
		heldBitmapOutput = null;
		heldBitmapRotation = -1;
	}

	private void ReleaseMirrorBuffers()
	{
		mirrorPixels = [];
		mirroredBitmap?.Dispose();
		mirroredBitmap = null;
		pauseMirrorSource?.Dispose();
		pauseMirrorSource = null;
		ReleaseHeldMirrorScene();
	}

	private string? PhoneBackgroundUnavailableReason => phoneBackgroundCapability?.UnavailableReason;

	private void UpdatePhoneBackgroundCapability(PhoneBackgroundState state)
	{
		RecordPhoneDebugCapability(state);
		if (phoneBackgroundCapability == state)
		{
			phoneBackgroundCapability = state;
			return;
		}
		phoneBackgroundCapability = state;
		(activeSettingsDialog as SettingsDialog)?.RefreshBackground();
		UpdateBackgroundTray();
	}

	internal Task PhoneBackgroundControl { get; private set; }
}
