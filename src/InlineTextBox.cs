namespace RollSmith;

internal sealed class InlineTextBox : TextBox
{
    public event Action? CommitRequested;
    public event Action? CancelRequested;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Compares the whole keyData, so Shift+Enter or Ctrl+Enter still reaches the multiline box
        // as a newline.
        if (keyData == Keys.Enter)
        {
            CommitRequested?.Invoke();
            return true;
        }
        if (keyData == Keys.Escape)
        {
            CancelRequested?.Invoke();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
