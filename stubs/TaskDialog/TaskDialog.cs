// Stand-in for the TaskDialog of WinForms on .NET 5 and later, which .NET Framework and Mono lack: a plain dialog with the page's caption, heading, text and command links.
namespace System.Windows.Forms;

internal sealed class TaskDialogCommandLinkButton(string text, string? descriptionText = null)
{
    public string Text { get; } = text;
    public string? DescriptionText { get; } = descriptionText;
    public bool ShowShieldIcon { get; set; }
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public bool AllowCancel { get; set; }
    public List<TaskDialogCommandLinkButton> Buttons { get; } = [];
    public TaskDialogCommandLinkButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    /// <summary>Shows the page modally and returns the command link clicked, or null when the dialog was cancelled.</summary>
    public static TaskDialogCommandLinkButton? ShowDialog(IWin32Window owner, TaskDialogPage page)
    {
        using var form = new Form
        {
            Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = page.AllowCancel,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, KeyPreview = true
        };
        int width = form.Font.Height * 30;
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(form.Font.Height) };
        layout.Controls.Add(new Label
        {
            Text = page.Heading, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Color.FromArgb(0, 51, 153),
            Font = new Font(form.Font.FontFamily, form.Font.Size * 1.5f), Margin = new Padding(0, 0, 0, form.Font.Height / 2)
        });
        layout.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, 0, 0, form.Font.Height) });
        TaskDialogCommandLinkButton? clicked = null;
        foreach (var link in page.Buttons)
        {
            var button = new Button
            {
                Text = link.DescriptionText is null ? link.Text : link.Text + "\n" + link.DescriptionText, TextAlign = ContentAlignment.MiddleLeft,
                Size = new Size(width, form.Font.Height * 4), FlatStyle = FlatStyle.Flat,
                Image = link.ShowShieldIcon ? new Icon(SystemIcons.Shield, 16, 16).ToBitmap() : null,
                ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => { clicked = link; form.DialogResult = DialogResult.OK; };
            layout.Controls.Add(button);
            if (link == page.DefaultButton) { form.AcceptButton = button; form.Shown += (_, _) => button.Focus(); }
        }
        if (page.AllowCancel) form.KeyDown += (_, key) => { if (key.KeyCode == Keys.Escape) form.DialogResult = DialogResult.Cancel; };
        form.Controls.Add(layout);
        form.ShowDialog(owner);
        // When the form closes without a click, as by Escape, this stub returns null, whereas the
        // WinForms TaskDialog returns TaskDialogButton.Cancel for a cancelled dialog.
        return clicked;
    }
}
