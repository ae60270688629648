/*
 * Exercises the app's dialogs and small custom controls directly. Each form is shown without a
 * modal loop and its controls are found through WindowDriver.All. Values are set in code and OK is
 * pressed through the accept button, so the test can read back both DialogResult and the dialog's
 * Result object. The cases cover settings being copied, roll-size validation, a text cell that
 * offers "more" when its text is cut, an update download that fails inside the window, and a layer
 * thumbnail drawing ink.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using static RollSmith.Tests.WindowDriver;

namespace RollSmith.Tests;

/// <summary>The dialogs and small controls; forms are shown non-modally and "OK" is clicked in code.</summary>
public class DialogTests
{
    [Fact]
    public void SettingsDialogReturnsAnEditedCopyAndLeavesTheGivenSettingsAlone()
    {
        var live = new AppSettings { AutoConnect = true, LogKeepCount = 20 };
        using var f = new SettingsForm(live, 1, null);
        f.Show();
        // Labels come from Loc.T, so controls are looked up by their localized text rather than by
        // field name, and the test follows the current language.
        All(f).OfType<CheckBox>().Single(c => c.Text == Loc.T("chk.autoConnect")).Checked = false;
        // A number clamped to the maximum, then another typed without Enter: OK saves the one shown.
        var keep = All(f).OfType<NumericUpDown>().First();
        var typed = keep.Controls.OfType<TextBox>().Single();
        // The text goes into the inner text box as typing would. The asserted 9999 shows the
        // control clamps the value to its maximum and that Value reads the typed text back.
        typed.Text = "99999";
        Assert.Equal(9999, keep.Value);
        typed.Text = "5";
        // Changing Result's protocol proves the dialog holds its own Protocol object. If Result
        // shared live's object, the NotEqual check at the end would fail.
        f.Result.Protocol!.RowDelayMs = live.Protocol!.RowDelayMs + 5;
        f.AcceptButton.PerformClick();

        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.False(f.Result.AutoConnect);
        Assert.Equal(5, f.Result.LogKeepCount);
        // live still has AutoConnect true, so OK wrote into the copy only.
        Assert.True(live.AutoConnect);
        Assert.NotEqual(live.Protocol.RowDelayMs, f.Result.Protocol.RowDelayMs);
    }

    [Fact]
    public void RollSizeDialogRefusesAZeroWidth()
    {
        using var f = new RollSizeForm("Roll", new RollSize { WidthMm = 0, HeightMm = 30, Name = "Shelf" }, allowCancel: false);
        f.Show();
        f.AcceptButton.PerformClick();
        // A zero width keeps the dialog open. With allowCancel false there is no Cancel button
        // either, so the only way out is a valid size.
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        Assert.DoesNotContain(All(f).OfType<Button>(), b => b.Text == Loc.T("dlg.cancel"));

        All(f).OfType<NumericUpDown>().First().Value = 50;
        f.AcceptButton.PerformClick();
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal((50.0, 30.0, "Shelf"), (f.Result.WidthMm, f.Result.HeightMm, f.Result.Name));
    }

    [Fact]
    public void RollTextCellOffersMoreOnlyWhenTheTextIsCut()
    {
        using var f = new Form();
        // A fixed 120-pixel width gives the cell too little room for the long text, while the
        // short text fits.
        var cell = new RollTextCell { MaximumSize = new Size(120, 0), Width = 120 };
        f.Controls.Add(cell);
        f.Show();
        var more = cell.Controls.OfType<LinkLabel>().Single();

        cell.SetText("Shelf labels", "more");
        Assert.False(more.Visible);
        const string longText = "Shelf labels for the storage room in the basement, second row";
        cell.SetText(longText, "more");
        Assert.True(more.Visible);
        // The plain label (the one that is not the LinkLabel) shows something other than the full
        // text, so the text was cut.
        Assert.NotEqual(longText, cell.Controls.OfType<Label>().Single(l => l is not LinkLabel).Text);
    }

    [Fact]
    public void UpdateWindowShowsAFailedDownloadInTheWindow()
    {
        // Nothing listens on port 1, so the download fails with the connection error.
        var reply = new UpdateReply(UpdateReplyKind.Download, UpdateIcon.Info, "Version 9", "http://127.0.0.1:1/setup.exe");
        using var f = new UpdateForm(new AppSettings(), reply);
        f.Show();
        All(f).OfType<Button>().Single(b => b.Text == Loc.T("upd.win.download")).PerformClick();
        bool Shown() => All(f).OfType<Label>().Any(l => l.Text == Loc.T("upd.err.connection"));
        // Waits up to 500 rounds of 20 ms, about 10 s, pumping messages so the download's failure
        // can reach the form.
        for (int i = 0; i < 500 && !Shown(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(Shown());
        // A failed download never starts the installer.
        Assert.False(f.InstallerStarted);
    }

    [Fact]
    public void LayerThumbnailDrawsInkForAText()
    {
        using var icon = Icons.ForElement(new TextElement { Text = "AB", Width = 20, Height = 8 }, 24);
        Assert.NotNull(icon);
        bool ink = false;
        for (int y = 0; y < icon!.Height && !ink; y++)
            for (int x = 0; x < icon.Width && !ink; x++)
            {
                var c = icon.GetPixel(x, y);
                // Ink means a pixel that is visible (alpha above 0) and darker than half
                // brightness. Both loops stop at the first such pixel.
                ink = c.A > 0 && c.GetBrightness() < 0.5f;
            }
        Assert.True(ink);
    }
}
