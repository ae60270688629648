/*
 * Exercises the files the app keeps in its data directory. Settings must fall back to defaults
 * when missing or broken. The user roll catalogue must absorb legacy rolls and persist Set and
 * Remove. Templates must save, list, refuse a taken name, rename and load back. The single
 * built-in cable template must be built at the current label size. Each test writes what it needs
 * on disk and deletes those files at the end.
 */
using Xunit;

namespace RollSmith.Tests;

public class StoreTests
{
    [Fact]
    public void MissingOrBrokenSettingsGiveTheDefaults()
    {
        // The directory must exist, since File.Delete throws when the directory is missing.
        Directory.CreateDirectory(AppInfo.DataDir);
        File.Delete(AppSettings.FilePath);
        // A missing file and a file that is not JSON must give the same defaults.
        foreach (var s in new[] { AppSettings.Load(), Write("{ not json", AppSettings.Load) })
        {
            Assert.Equal(("auto", 1, false, true, true), (s.Language, s.Copies, s.ShowLog, s.ShowTabPrinter, s.CheckUpdatesOnStartup));
            Assert.NotNull(s.Protocol);
        }
        File.Delete(AppSettings.FilePath);
    }

    /// <summary>
    /// Writes the JSON to the settings file and only then runs the loader, so inside the array the
    /// write always comes before the second Load.
    /// </summary>
    static T Write<T>(string json, Func<T> then) { File.WriteAllText(AppSettings.FilePath, json); return then(); }

    [Fact]
    public void UserRollsAbsorbLegacyRollsAndSetAndRemovePersist()
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        File.WriteAllText(RollCatalog.UserFile, "{ \"A1\": { \"WidthMm\": 50, \"HeightMm\": 25, \"Name\": \"mine\" } }");
        // The legacy roll L3 is passed only to this load.
        RollCatalog.Load(new() { ["L3"] = new RollSize { WidthMm = 14, HeightMm = 22 } });
        Assert.True(RollCatalog.TryGet("A1", out var a) && a.HeightMm == 25 && a.Name == "mine");
        RollCatalog.Set("S9", new RollSize { WidthMm = 12, HeightMm = 40, Note = "cables" });
        RollCatalog.Remove("A1");

        // A fresh load without legacy rolls finds them all in the user's file.
        RollCatalog.Load(null);
        // L3 is still there without being passed again, so the earlier Load wrote the legacy roll
        // into the user file. A1 is gone and S9 was added.
        Assert.Equal(new[] { "L3", "S9" }, RollCatalog.All().Keys);
        Assert.True(RollCatalog.TryGet("L3", out var l) && l.WidthMm == 14);
        Assert.True(RollCatalog.TryGet("S9", out var n) && n.Note == "cables");
        Assert.False(RollCatalog.TryGet("A1", out _));
        File.Delete(RollCatalog.UserFile);
    }

    [Fact]
    public void TemplateSavesListsRenamesAndLoadsBack()
    {
        var doc = LabelDocument.CreateDefault();
        doc.WidthMm = 62;
        TemplateLibrary.Save("shelf", doc);
        TemplateLibrary.Save("taken", LabelDocument.CreateDefault());
        var entry = Assert.Single(TemplateLibrary.Own(), e => e.Name == "shelf");
        Assert.True(TemplateLibrary.Exists("shelf"));

        // Renaming onto an existing name throws the localized name-in-use message.
        var refused = Assert.ThrowsAny<Exception>(() => TemplateLibrary.Rename(entry, "taken"));
        Assert.Equal(Loc.T("tpl.nameInUse", "taken"), refused.Message);
        // Rename returns the new path, stored back in the entry so that Load below reads the
        // renamed file.
        entry.Path = TemplateLibrary.Rename(entry, "shelf 2");
        Assert.Equal(new[] { "shelf 2", "taken" }, TemplateLibrary.Own().Select(e => e.Name));
        Assert.Equal(doc.ToJson(), TemplateLibrary.Load(entry).ToJson());
        // Deletes the whole template folder, "taken" included.
        Directory.Delete(TemplateLibrary.Dir, true);
    }

    [Fact]
    public void CablePageIsBuiltAtTheCurrentSize()
    {
        var current = LabelDocument.CreateDefault();
        current.WidthMm = 50; current.HeightMm = 30;
        // There is exactly one built-in template.
        var entry = Assert.Single(TemplateLibrary.BuiltIns());
        var doc = TemplateLibrary.BuildBuiltIn(entry.BuiltInId!, current);
        Assert.Equal((50.0, 30.0), (doc.WidthMm, doc.HeightMm));
        var texts = doc.Elements.Cast<TextElement>().OrderBy(t => t.X).ToList();
        Assert.Equal(2, texts.Count);
        Assert.All(texts, t => Assert.Equal(Loc.T("tpl.cable.text"), t.Text));
        // The two text copies are turned 0° and 180° and sit on either side of the 25 mm midline
        // of the 50 mm label.
        Assert.Equal(new[] { 0, 180 }, texts.Select(t => t.Orientation).OrderBy(o => o));
        Assert.True(texts[0].X + texts[0].Width <= 25 && texts[1].X >= 25);
        // The list thumbnail shows the drawn design: ink on both halves.
        using var thumb = TemplateLibrary.Thumbnail(doc, 96, 64);
        // Ink means a pixel darker than half brightness in thumbnail rows 12 to 51, between
        // columns x0 and x1.
        bool Ink(int x0, int x1) => Enumerable.Range(x0, x1 - x0).Any(x => Enumerable.Range(12, 40).Any(y => thumb.GetPixel(x, y).GetBrightness() < 0.5f));
        Assert.True(Ink(5, 46) && Ink(50, 91));
    }
}
