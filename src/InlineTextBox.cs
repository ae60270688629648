namespace RollSmith;

// TextBox that keeps keyboard events inside itself so the parent form doesn't
// treat Ctrl+C/Ctrl+V/ctrl+Z as label-level copy/paste/undo or delete the
// selected region. Enter commits and Escape cancels via the supplied
// callbacks; Shift+Enter still inserts a newline.
internal sealed class InlineTextBox : TextBox
{
    public event Action? CommitRequested;
    public event Action? CancelRequested;

    /// <summary>
    /// Returning true marks a key as handled, so the parent form's shortcuts never see it; only
    /// keys passed to the base handler reach the native edit control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Compares the whole keyData, so Shift+Enter still reaches the multiline box as a newline.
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
        // Ctrl+A/Z are handled here rather than in OnKeyDown because they're
        // part of WM_KEYDOWN processing; WinForms' TextBox would otherwise
        // let the parent form's shortcut system consume them first. Ctrl+C/V/X
        // fall through to the base TextBox handler so the OS clipboard flows
        // through the native edit control.
        // Ctrl+Alt is AltGr on European layouts (@, {, }, ...): left to the base handler, so the character is typed.
        if ((keyData & (Keys.Control | Keys.Alt)) == Keys.Control)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.A: SelectAll(); return true;
                case Keys.Z: Undo(); return true;
                case Keys.C:
                case Keys.V:
                case Keys.X:
                    // Not a command key: the text box gets it, and no form shortcut does (Ctrl+Shift+V centres).
                    return false;
                case Keys.Enter: CommitRequested?.Invoke(); return true;
                // Every other Ctrl chord is swallowed, so Ctrl+Backspace, Ctrl+arrows and similar
                // do nothing here and never reach the form.
                default: return true;
            }
        }
        // Keys without Ctrl, including Shift+Enter and plain Escape, go through normal processing
        // and reach OnKeyDown.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            // SuppressKeyPress stops the character message, so Enter inserts no newline and Escape
            // produces no beep.
            e.SuppressKeyPress = true;
            CancelRequested?.Invoke();
            return;
        }
        if (e.KeyCode == Keys.Enter && !e.Shift)
        {
            e.SuppressKeyPress = true;
            CommitRequested?.Invoke();
            return;
        }
        base.OnKeyDown(e);
    }
}
