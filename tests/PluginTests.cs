/*
 * Tests for the character theme plugin, run through a Host on a temporary game folder. Each test
 * builds a Game, may change its theme files or settings file before Start, then asks the host
 * which theme a match between two named fighters picks. It then checks the returned name, the
 * captured log, the settings file or the music source. Tests run one at a time because
 * Console.SetOut changes process-wide state.
 */
using System;
using System.IO;
using System.Reflection;
using CharacterThemeSelector;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary game folder with the 11 theme files in BepInEx/plugins/Themes, and the example's host
/// started on it with the console log captured.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// A new temporary directory for every Game; Dispose deletes it with everything below it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// Kept at construction so Dispose can restore the real console after Start redirected it.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private Host _host;

    public Game()
    {
        // Every theme file exists before Start, so a test that deletes or damages one changes what
        // the plugin loads.
        Directory.CreateDirectory(Themes);
        foreach (ThemeFile entry in ThemeFiles.All)
            File.WriteAllText(Path.Combine(Themes, entry.FileName), "ID3");
    }

    public string Themes => Path.Combine(Folder, "BepInEx", "plugins", "Themes");
    public string Config => Path.Combine(Folder, "BepInEx", "config", "modmaker.electoralcarnage.characterthemes.cfg");
    public string Log => _log.ToString();

    public Host Start()
    {
        Console.SetOut(_log);
        return _host = new Host(Folder);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        // The host's three objects exist only if Start ran.
        if (_host != null)
            foreach (GameObject scene in new[] { _host.Manager, _host.Music.gameObject, _host.Enabler.gameObject })
                UnityEngine.Object.Destroy(scene);
        Directory.Delete(Folder, true);
    }
}

public class PluginTests
{
    private static string Match(Host host, string p1, string p2)
    {
        // Builds a fighter object for each name and returns the theme name the host reports.
        return host.Match(Host.Fighter(p1), Host.Fighter(p2));
    }

    [Fact]
    public void StartPatchesTheMatchStarterAndWritesTheSettings()
    {
        using var game = new Game();
        game.Start();
        MethodInfo fixedUpdate = typeof(bigEnabler).GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
        // The prefix is found by its owner, the plugin's Harmony id.
        Assert.Contains(Harmony.GetPatchInfo(fixedUpdate).Prefixes, patch => patch.owner == "modmaker.electoralcarnage.characterthemes");
        Assert.Contains("Stronger Than You Character Themes 1.1.1 loaded", game.Log);
        string[] settings = File.ReadAllLines(game.Config);
        // One "Key = value" line per bound setting, so the plugin binds 12 settings.
        Assert.Equal(12, Array.FindAll(settings, line => line.Contains(" = ")).Length);
        Assert.Contains("ChancePercent = 5", settings);
    }

    [Theory]
    [InlineData("false", "false", "5", "Lincoln")]
    [InlineData("false", "true", "100", "RareLincoln")]
    [InlineData("maybe", "true", "5", "LincolnVsJfk")]
    public void SettingsEditedBeforeTheStartDecideTheTheme(string lincolnVsJfk, string rareLincoln, string chance, string expected)
    {
        using var game = new Game();
        Directory.CreateDirectory(Path.GetDirectoryName(game.Config));
        // Written before Start because ConfigFile reads the file only in its constructor. "maybe"
        // fails to parse as a bool, so the default is kept, and the third row expects that default
        // to leave the Lincoln vs JFK theme on.
        File.WriteAllText(game.Config, "[02 - Lincoln vs JFK]\nEnableLincolnVsJFK = " + lincolnVsJfk
            + "\n[11 - Rare Lincoln Cats]\nEnableRareLincolnCats = " + rareLincoln + "\nChancePercent = " + chance + "\n");
        Assert.Equal(expected, Match(game.Start(), "Lincoln", "JFK"));
    }

    [Fact]
    public void ThemesAreFoundBelowThePluginsFolderAndFaultsAreLogged()
    {
        using var game = new Game();
        File.Delete(Path.Combine(game.Themes, "03_jfk.mp3"));
        File.WriteAllText(Path.Combine(game.Themes, "06_obama.mp3"), "not audio");
        File.Delete(Path.Combine(game.Themes, "05_nixon.mp3"));
        string nested = Path.Combine(game.Folder, "BepInEx", "plugins", "Music", "Fighters");
        Directory.CreateDirectory(nested);
        // Replaces the deleted Nixon file with one in a deeper folder, so finding it shows the
        // search reaches below the plugins folder.
        File.WriteAllBytes(Path.Combine(nested, "05_Nixon.mp3"), new byte[] { 0xFF, 0xFB, 0x90 });
        Host host = game.Start();
        Assert.Equal("Nixon", Match(host, "Nixon", "Nobody"));
        // 11 files minus the missing 03_jfk.mp3 and the unloadable 06_obama.mp3 gives 9.
        Assert.Contains("Loaded 9/11 character themes.", game.Log);
        Assert.Matches(@"\[Error *:.*\] Missing theme file .*: 03_jfk\.mp3", game.Log);
        Assert.Matches(@"\[Error *:.*\] Could not load 06_obama\.mp3", game.Log);
    }

    [Fact]
    public void MatchPlaysItsThemeLoopedAndOneWithoutASongGetsTheGameMusicBack()
    {
        using var game = new Game();
        Host host = game.Start();
        Assert.Equal("Teddy", Match(host, "Nobody", "RoboTeddy"));
        Assert.True(host.Music.loop && host.Music.isPlaying);
        // One match writes exactly one selection line.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(game.Log, "Match theme selection"));
        Assert.Equal("Game music", Match(host, "Custom", "Nobody"));
        Assert.True(host.Music.isPlaying);
    }

    [Fact]
    public void ThemesFollowTheirPriority()
    {
        using var game = new Game();
        Host host = game.Start();
        // A pair theme wins over either fighter's own theme, and "lincoln" in lower case still
        // matches.
        Assert.Equal("LincolnVsJfk", Match(host, "JFK", "lincoln"));
        Assert.Equal("JfkMirror", Match(host, "JFK", "JFK"));
        Assert.Equal("TrumpMirror", Match(host, "Trump", "MGT"));
        Assert.Equal("Obama", Match(host, "Trump", "Obama TA"));
        Assert.Equal("Teddy", Match(host, "BoxerTeddy", "Trump"));
        Assert.Equal("Washington", Match(host, "Nixon", "Washington"));
        Assert.Equal("Game music", Match(host, "Custom", "Nobody"));
    }

    [Fact]
    public void FighterIdComesFromAnInactiveChildTheNameOrIsUnknown()
    {
        using var game = new Game();
        Host host = game.Start();
        var prefab = new GameObject("Fighter");
        GameObject child = Host.Fighter("Nixon");
        child.transform.SetParent(prefab.transform);
        child.SetActive(false);
        // The id comes from the inactive child's name, and a null fighter is logged as Unknown.
        Assert.Equal("Nixon", host.Match(prefab, null));
        Assert.Contains("Match theme selection: Nixon vs Unknown", game.Log);
        // An object with no child uses its own name as the id.
        Assert.Equal("Washington", host.Match(new GameObject("Washington"), prefab));
    }

    [Fact]
    public void AfterUnloadMatchesLeaveTheMusicAlone()
    {
        using var game = new Game();
        Host host = game.Start();
        Assert.Equal("Washington", Match(host, "Washington", "Nobody"));
        UnityEngine.Object.Destroy(host.Manager);
        // Still "Washington": once Manager is destroyed, a new match no longer changes the music.
        Assert.Equal("Washington", Match(host, "Nixon", "Nobody"));
    }
}
