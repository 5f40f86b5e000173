/*
 * Modal dialog that lists discovered phones and exposes the chosen one through Selection once it
 * closes with OK. Each phone is wrapped in a PhoneChoice so the list shows a name, address and
 * port label, and the Use phone button stays disabled until an item is selected.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TeltaRia.Desktop;

internal sealed class PhonePickerDialog : Form
{
    private readonly ListBox phones = new()
    {
        Name = "DiscoveredPhones",
        AccessibleName = "Phones sharing TeltaRia",
        Dock = DockStyle.Fill,
        IntegralHeight = false,
    };

    /// <summary>
    /// Null when no item is selected, which is also what keeps the Use phone button disabled.
    /// </summary>
    internal DiscoveredPhone? Selection =>
        (phones.SelectedItem as PhoneChoice)?.Phone;

    internal PhonePickerDialog(
        IReadOnlyList<DiscoveredPhone> found,
        DesktopPalette palette)
    {
        Text = "Choose your phone";
        Font = new Font("Segoe UI Variable Text", 10f);
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        ClientSize = new Size(460, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows are the instruction text at natural height, the list filling the remaining space,
        // and a fixed 58-pixel button strip.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
        layout.Controls.Add(SettingsLayout.Copy(
            "Choose the phone to use. You will enter its pairing code next.",
            palette), 0, 0);

        phones.BackColor = palette.Input;
        phones.ForeColor = palette.Text;
        phones.Margin = new Padding(0, 12, 0, 0);
        phones.DisplayMember = nameof(PhoneChoice.Label);
        // Items are PhoneChoice wrappers, so Selection unwraps them, and DisplayMember makes the
        // list show each Label.
        phones.Items.AddRange(found.Select(phone => new PhoneChoice(phone))
            .Cast<object>().ToArray());
        layout.Controls.Add(phones, 0, 1);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 16, 0, 0),
        };
        var choose = SettingsLayout.Button("Use phone", palette, primary: true);
        // With DialogResult set, clicking closes the dialog with that result and no handler is
        // needed.
        choose.DialogResult = DialogResult.OK;
        choose.Enabled = false;
        var cancel = SettingsLayout.Button("Cancel", palette, primary: false);
        cancel.DialogResult = DialogResult.Cancel;
        // Re-evaluated on each selection change; with no initial selection the button starts
        // disabled.
        phones.SelectedIndexChanged += (_, _) => choose.Enabled = Selection.HasValue;
        // Flowing right to left, the first added button, Use phone, sits at the right edge with
        // Cancel to its left.
        buttons.Controls.AddRange([choose, cancel]);
        layout.Controls.Add(buttons, 0, 2);

        Controls.Add(layout);
        // Enter and Esc map to the two buttons.
        AcceptButton = choose;
        CancelButton = cancel;
    }

    private sealed record PhoneChoice(DiscoveredPhone Phone)
    {
        /// <summary>
        /// Shows the name, a middle dot, then address and port joined by a colon.
        /// </summary>
        public string Label =>
            $"{Phone.Name}  ·  {Phone.Address}:{Phone.Port}";
    }
}
