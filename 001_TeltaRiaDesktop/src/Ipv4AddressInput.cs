/*
 * Provides an IPv4 entry control made of four digit-only text boxes separated by dot labels in one
 * row. Each box passes typing, navigation keys, copy and paste up to the owning control, which
 * moves focus between boxes with MovePart and parses whole pasted addresses, raising PortPasted
 * when a port suffix is present. Text joins the boxes on dots or splits a string across them, and
 * the updating flag keeps per-box edits from raising extra change events during that split. Colors
 * and font are pushed down to the child controls whenever they change, and empty boxes are painted
 * with an underscore guide.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TeltaRia.Desktop;

/// <summary>Four numeric octet fields for entering an IPv4 address, with whole-address clipboard copy and paste.</summary>
internal sealed class Ipv4AddressInput : UserControl
{
	/// <summary>
	/// The four boxes in address order; the index of each box matches its position here.
	/// </summary>
	private readonly TextBox[] parts;
	/// <summary>
	/// Both clipboard delegates can be injected and default to the Windows Forms clipboard.
	/// </summary>
	private readonly Func<string> readClipboardText;
	private readonly Action<string> writeClipboardText;
	private bool updating;

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal Color PlaceholderColor { get; set; } = SystemColors.GrayText;
	/// <summary>
	/// Raised with a port from 1 to 65535 only after a pasted "address:port" has been accepted.
	/// </summary>
	internal event Action<int>? PortPasted;

	internal Ipv4AddressInput(
		Func<string>? readClipboardText = null,
		Action<string>? writeClipboardText = null)
	{
		this.readClipboardText = readClipboardText ?? (() => Clipboard.GetText());
		this.writeClipboardText = writeClipboardText ?? (text => Clipboard.SetText(text));
		AutoScaleMode = AutoScaleMode.None;
		TabStop = false;

		// Boxes sit in even columns 0, 2, 4 and 6; the dot labels fill columns 1, 3 and 5.
		var row = new TableLayoutPanel {
			Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1,
			Margin = Padding.Empty, Padding = Padding.Empty
		};
		parts = [.. Enumerable.Range(0, 4).Select(index => new OctetBox(this, index) {
			BorderStyle = BorderStyle.None,
			Dock = DockStyle.Fill,
			Margin = Padding.Empty,
			MaxLength = 3,
			TextAlign = HorizontalAlignment.Center,
			TabIndex = index,
			AccessibleName = $"IP address part {index + 1} of 4"
		})];
		for (int index = 0; index < 4; index++) {
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
			row.Controls.Add(parts[index], index * 2, 0);
			// A single box edit raises the owner's TextChanged, except while the Text setter is
			// filling the boxes.
			parts[index].TextChanged += (_, _) => { if (!updating) OnTextChanged(EventArgs.Empty); };
			if (index != 3) {
				row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				row.Controls.Add(new Label {
					Text = ".", AutoSize = true, Margin = Padding.Empty, AccessibleRole = AccessibleRole.None
				}, index * 2 + 1, 0);
			}
		}
		Controls.Add(row);
		ApplyColors();
	}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), AllowNull]
	public override string Text {
		// Partial input keeps its empty parts, so boxes "192", "", "1", "" give "192..1.".
		get => parts is null || parts.All(part => part.Text.Length == 0)
			? ""
			: string.Join('.', parts.Select(part => part.Text));
		set {
			// Overrides can run from the base constructor before parts is assigned, so the value
			// goes to the base property then.
			if (parts is null) {
				base.Text = value;
				return;
			}
			// Extra segments are ignored and missing ones become empty, so "10.0.0" leaves the
			// fourth box blank; no range check happens here.
			var values = (value ?? "").Split('.');
			updating = true;
			try {
				for (int index = 0; index < parts.Length; index++)
					parts[index].Text = index < values.Length ? values[index].Trim() : "";
			} finally {
				updating = false;
			}
			OnTextChanged(EventArgs.Empty);
		}
	}

	private sealed class OctetBox : TextBox
	{
		private Ipv4AddressInput owner = null!;
		private int index;
		/// <summary>
		/// Set on the next box after a box fills to three digits and advances, so a dot typed
		/// straight after, as in "192.", does not advance a second time.
		/// </summary>
		private bool ignoreNextDot;

		public OctetBox(Ipv4AddressInput owner, int index)
		{
			this.owner = owner;
			this.index = index;
		}

		protected override void OnEnter(EventArgs e)
		{
			ignoreNextDot = false;
			base.OnEnter(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			ignoreNextDot = false;
			base.OnMouseDown(e);
		}

		protected override bool ProcessCmdKey(ref Message message, Keys keys)
		{
			if (keys is Keys.Back or Keys.Tab or Keys.Left or Keys.Right or (Keys.Shift | Keys.Tab))
				ignoreNextDot = false;
			// At the last box MovePart returns false, so Tab falls through and leaves the control
			// normally.
			if (keys == Keys.Tab && owner.MovePart(index + 1)) return true;
			if (keys == (Keys.Shift | Keys.Tab) && owner.MovePart(index - 1)) return true;
			// Backspace or Left with the caret at the start of a box moves the caret to the end of
			// the previous box.
			if ((keys == Keys.Back || keys == Keys.Left) && SelectionLength == 0 && SelectionStart == 0 && owner.MovePart(index - 1, selectAll: false, atEnd: true))
				return true;
			if (keys == Keys.Right && SelectionLength == 0 && SelectionStart == TextLength && owner.MovePart(index + 1, selectAll: false))
				return true;
			if (keys == (Keys.Control | Keys.C)) { CopyAddress(); return true; }
			// Mono pastes on Ctrl+V without WM_PASTE, so the key goes to the WM_PASTE handling below.
			if (keys == (Keys.Control | Keys.V)) { var paste = Message.Create(Handle, 0x302, IntPtr.Zero, IntPtr.Zero); WndProc(ref paste); return true; }
			return base.ProcessCmdKey(ref message, keys);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (e.KeyChar == '.') {
				e.Handled = true;
				// A dot advances only from a non-empty box and is never inserted as text.
				if (!ignoreNextDot && TextLength > 0) owner.MovePart(index + 1);
				ignoreNextDot = false;
				return;
			} else if (e.KeyChar == '\b' && SelectionLength == 0 && SelectionStart == 0 && owner.MovePart(index - 1, selectAll: false, atEnd: true)) {
				e.Handled = true;
				return;
			} else if (char.IsAsciiDigit(e.KeyChar)) {
				ignoreNextDot = false;
				e.Handled = true;
				// A full box with the caret at its end sends the digit to the next box; in the
				// last box the digit is dropped.
				if (TextLength == MaxLength && SelectionLength == 0 && SelectionStart == TextLength) {
					if (owner.MovePart(index + 1)) ((OctetBox)owner.parts[index + 1]).InsertDigit(e.KeyChar);
				} else InsertDigit(e.KeyChar);
				return;
			} else if (!char.IsControl(e.KeyChar) && !char.IsAsciiDigit(e.KeyChar)) {
				e.Handled = true;
			}
			base.OnKeyPress(e);
		}

		private void InsertDigit(char digit)
		{
			// With "12" and one character selected, 2 - 1 = 1 is below 3, so the typed digit
			// replaces the selection.
			if (TextLength - SelectionLength >= MaxLength) return;
			SelectedText = digit.ToString();
			if (TextLength == MaxLength && SelectionStart == TextLength && owner.MovePart(index + 1)) {
				((OctetBox)owner.parts[index + 1]).ignoreNextDot = true;
			}
		}

		private void CopyAddress()
		{
			try {
				if (!string.IsNullOrEmpty(owner.Text))
					owner.writeClipboardText(owner.Text);
			} catch (ExternalException) {
			}
		}

		protected override void WndProc(ref Message message)
		{
			// This message copies the whole joined address rather than the text of one box.
			if (message.Msg == 0x0301) { CopyAddress(); return; }
			if (message.Msg == 0x302) {
				try {
					var text = owner.readClipboardText().Trim();
					// Text with a dot is handed to PasteAddress, which leaves every box unchanged
					// if parsing fails.
					if (text.Contains('.')) owner.PasteAddress(text);
					else if (text.Length > 0 && text.All(char.IsAsciiDigit)) {
						// A digits-only paste is cut to the free room, so "2345" pasted after "1"
						// inserts "23" and gives "123".
						int available = Math.Max(0, MaxLength - (TextLength - SelectionLength));
						SelectedText = text[..Math.Min(available, text.Length)];
					}
				} catch (ExternalException) {
				}
				return;
			}
			base.WndProc(ref message);
			// After the normal WM_PAINT, an empty box is overdrawn with the guide, as the box has no
			// built-in placeholder.
			if (message.Msg == 0xF) {
				if (Text.Length == 0) {
					using var graphics = Graphics.FromHwnd(Handle);
					PaintGuide(graphics);
				}
			} else if ((message.Msg == 0x317 || message.Msg == 0x318) && message.WParam != IntPtr.Zero && Text.Length == 0) {
				using var graphics = Graphics.FromHdc(message.WParam);
				PaintGuide(graphics);
			}
		}

		private void PaintGuide(Graphics graphics)
		{
			// The background is filled first so the guide replaces anything drawn before it.
			using var background = new SolidBrush(BackColor);
			graphics.FillRectangle(background, ClientRectangle);
			TextRenderer.DrawText(graphics, "___", Font, ClientRectangle, owner.PlaceholderColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
		}
	}

	internal bool PasteAddress(string text)
	{
		string[] halves = text.Trim().Split(':');
		if (halves.Length > 2) return false;
		int? port = null;
		if (halves.Length == 2) {
			if (halves[1] is not { Length: >= 1 and <= 5 } || !halves[1].All(char.IsAsciiDigit) || !int.TryParse(halves[1], out int parsedPort) || parsedPort is < 1 or > 65535) return false;
			port = parsedPort;
		}
		var segments = halves[0].Split('.');
		// Each segment must be one to three digits with a value of at most 255.
		if (segments.Length != 4 || segments.Any(token => token is not { Length: >= 1 and <= 3 } || !token.All(char.IsAsciiDigit) || !int.TryParse(token, out int value) || value > 255)) return false;
		// Re-parsing drops leading zeros, so "010" becomes "10".
		Text = string.Join('.', segments.Select(token => int.Parse(token).ToString()));
		if (port is { } requestedPort) PortPasted?.Invoke(requestedPort);
		// Focus ends on the last box with its text selected.
		parts[^1].Focus();
		parts[^1].SelectAll();
		return true;
	}

	private bool MovePart(int index, bool selectAll = true, bool atEnd = false)
	{
		// Returning false on an out-of-range index lets callers fall back to the default key
		// handling.
		if (index is < 0 or > 3) return false;
		parts[index].Focus();
		if (selectAll) parts[index].SelectAll();
		else parts[index].Select(atEnd ? parts[index].TextLength : 0, 0);
		return true;
	}

	private void ApplyColors()
	{
		if (parts is null) return;
		// Controls holds only the layout row, whose children are the boxes and the dot labels.
		foreach (Control wrapper in Controls) {
			wrapper.BackColor = BackColor;
			wrapper.ForeColor = ForeColor;
			wrapper.Font = Font;
			foreach (Control child in wrapper.Controls) {
				child.BackColor = BackColor;
				child.ForeColor = ForeColor;
				child.Font = Font;
			}
		}
	}

	protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); ApplyColors(); }
	protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); ApplyColors(); }
	protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); ApplyColors(); }
	/// <summary>
	/// Entering from outside puts focus in the first box.
	/// </summary>
	protected override void OnEnter(EventArgs e) { base.OnEnter(e); if (!ContainsFocus) parts[0].Focus(); }
}
