/*
 * Checks how preferences are carried over from the legacy prefs.json under local application data.
 * The test expects the legacy language to be picked up when the current file is absent. After a
 * second reload it expects a changed legacy file to be ignored and both stored values to be kept.
 * Reload clears the private static _root of Prefs by reflection, so renaming that field breaks
 * this test.
 */
using System.Reflection;
using NorviLia.Services;
using Xunit;

namespace ALLETO.Tests;

public class PrefsTests
{
    /// <summary>Drops the loaded copy, as a restart does.</summary>
    internal static void Reload() =>
        typeof(Prefs).GetField("_root", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    [Fact]
    public void Preferences_survive_a_reload_and_the_legacy_file_is_carried_over_once()
    {
        var file = Path.Combine(Prefs.Dir, "prefs.json");
        var legacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLETO");
        var legacy = Path.Combine(legacyDir, "prefs.json");
        // The folder may not exist yet when this test runs first.
        Directory.CreateDirectory(Prefs.Dir);
        // Deleting the current file first forces the first reload to fall back to the legacy one.
        File.Delete(file);
        Directory.CreateDirectory(legacyDir);
        File.WriteAllText(legacy, "{\"alleto.language\":\"de\"}");
        Reload();
        Assert.Equal("de", Prefs.GetString("alleto.language"));

        Prefs.Set("alleto.hide.live", new[] { "3", "7" });
        File.WriteAllText(legacy, "{\"alleto.language\":\"hr\"}");
        Reload();
        Assert.Equal("de", Prefs.GetString("alleto.language"));
        Assert.Equal(new[] { "3", "7" }, Prefs.GetStrings("alleto.hide.live"));
        File.Delete(legacy);
        Prefs.Remove("alleto.hide.live");
        Prefs.Remove("alleto.language");
    }
}
