/*
 * Shows a modal dialog with a caption and one text box prefilled with initialText. Ask returns the
 * box's text on OK and null on any other result. The constructor is private, so the form is only
 * built and disposed inside Ask.
 */
namespace RollSmith;

/// <summary>Asks for one line of text.</summary>
internal sealed class PromptForm : Form
{
    private readonly TextBox _box = new() { Width = 340, Margin = new Padding(12, 4, 12, 8) };

    private PromptForm(string title, string prompt, string initialText)
    {
        DialogButtons.Setup(this, title);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        flow.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(340, 0), Margin = new Padding(12, 12, 12, 0) });
        _box.Text = initialText;
        flow.Controls.Add(_box);
        Controls.Add(flow);
        Controls.Add(DialogButtons.Row(this, null, cancel: true));
    }

    /// <summary>The text entered, or null when cancelled.</summary>
    public static string? Ask(IWin32Window? owner, string title, string prompt, string initialText)
    {
        using var f = new PromptForm(title, prompt, initialText);
        // The text is read before the using block disposes the form. An empty box confirmed with
        // OK gives an empty string, not null.
        return f.ShowDialog(owner) == DialogResult.OK ? f._box.Text : null;
    }
}
