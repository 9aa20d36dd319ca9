/*
 * Replaces the game's match music with an MP3 chosen from the two fighters. On Awake the plugin
 * binds one setting per song, applies its Harmony patches and starts a coroutine that finds each
 * file and loads it into an AudioClip. The prefix on bigEnabler.FixedUpdate reports both character
 * IDs once per match. SelectMatch picks a Theme by a fixed priority, and TryApply swaps the clip
 * on the AudioSource of the "Music" object. While _applied is false, Update keeps calling
 * TryApply, so a selection made before its clip is loaded or before the music object exists still
 * takes effect later.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CharacterThemeSelector
{
    [BepInPlugin("modmaker.electoralcarnage.characterthemes", "Stronger Than You Character Themes", "1.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the Harmony prefix reaches the plugin only through this field.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Filled by LoadTheme as each file finishes. A theme whose file is missing or fails to
        /// load never gets an entry, so TryApply keeps returning early for it.
        /// </summary>
        private readonly Dictionary<Theme, AudioClip> _clips = new Dictionary<Theme, AudioClip>();
        private Harmony _harmony;
        private AudioSource _music;
        /// <summary>
        /// The clip the music source held when this plugin first saw that source; it is put back
        /// when a match selects Theme.None.
        /// </summary>
        private AudioClip _originalClip;
        private Theme _selected = Theme.None;
        /// <summary>
        /// Cleared by SelectMatch and set by TryApply once the music matches the selection; while
        /// false, Update retries every frame.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Maps an MP3 file name, compared case-insensitively, to the first full path found for it.
        /// ResolveThemePath falls back on it when no fixed location has the file.
        /// </summary>
        private Dictionary<string, string> _themePaths;

        // One setting for each playable song entry.
        private ConfigEntry<bool> _enableLincoln;
        private ConfigEntry<bool> _enableLincolnVsJfk;
        private ConfigEntry<bool> _enableJfk;
        private ConfigEntry<bool> _enableWashington;
        private ConfigEntry<bool> _enableNixon;
        private ConfigEntry<bool> _enableObama;
        private ConfigEntry<bool> _enableTeddy;
        private ConfigEntry<bool> _enableJfkMirror;
        private ConfigEntry<bool> _enableTrumpMirror;
        private ConfigEntry<bool> _enableTrump;
        private ConfigEntry<bool> _enableRareLincoln;
        /// <summary>
        /// Percentage for the rare Lincoln song; the bound range limits it to 0 to 100, and
        /// ChooseTheme clamps it again.
        /// </summary>
        private ConfigEntry<float> _rareLincolnChance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfiguration();
            // The same id is passed to UnpatchAll in OnDestroy, so only these patches are removed.
            _harmony = new Harmony("modmaker.electoralcarnage.characterthemes");
            // Applies every [HarmonyPatch] class in this assembly, which here is
            // MatchSelectionPatch.
            _harmony.PatchAll();
            // Loading runs over several frames, so a match can start before its clip exists;
            // TryApply then waits and Update retries.
            StartCoroutine(LoadAllThemes());
            Logger.LogInfo("Stronger Than You Character Themes 1.1.1 loaded");
        }

        private void BindConfiguration()
        {
            _enableLincoln = SongSetting("01 - Lincoln", "EnableLincoln", true, "Enable the normal Lincoln song.");
            _enableLincolnVsJfk = SongSetting("02 - Lincoln vs JFK", "EnableLincolnVsJFK", true, "Enable the Lincoln versus JFK matchup song.");
            _enableJfk = SongSetting("03 - JFK", "EnableJFK", true, "Enable the normal JFK song.");
            _enableWashington = SongSetting("04 - Washington", "EnableWashington", true, "Enable the Washington song.");
            _enableNixon = SongSetting("05 - Nixon", "EnableNixon", true, "Enable the Nixon song.");
            _enableObama = SongSetting("06 - Obama", "EnableObama", true, "Enable the Obama song.");
            _enableTeddy = SongSetting("07 - Teddy", "EnableTeddy", true, "Enable the Teddy and RoboTeddy song.");
            _enableJfkMirror = SongSetting("08 - JFK vs JFK", "EnableJFKMirror", true, "Enable the JFK mirror-match song.");
            _enableTrumpMirror = SongSetting("09 - Trump vs Trump", "EnableTrumpMirror", true, "Enable the Trump mirror-match song.");
            _enableTrump = SongSetting("10 - Trump", "EnableTrump", true, "Enable the normal single-Trump song.");
            _enableRareLincoln = SongSetting("11 - Rare Lincoln Cats", "EnableRareLincolnCats", true, "Allow the rare Cats of Abraham Lincoln replacement.");
            _rareLincolnChance = Config.Bind("11 - Rare Lincoln Cats", "ChancePercent", 5.0f, new ConfigDescription("Chance from 0 to 100 that a normal Lincoln match uses the Cats version.", new AcceptableValueRange<float>(0.0f, 100.0f)));
        }

        private ConfigEntry<bool> SongSetting(string section, string key, bool value, string description)
        {
            return Config.Bind(section, key, value, description);
        }

        /// <summary>
        /// The index must be built first, because ResolveThemePath uses it as its last resort. Each
        /// yield waits for one file, so files load one after another. The final TryApply covers a
        /// match that was selected while loading was still in progress.
        /// </summary>
        private IEnumerator LoadAllThemes()
        {
            BuildThemePathIndex();
            foreach (ThemeFile entry in ThemeFiles.All)
                yield return LoadTheme(entry);
            Logger.LogInfo("Loaded " + _clips.Count + "/" + ThemeFiles.All.Length + " character themes.");
            TryApply();
        }

        private IEnumerator LoadTheme(ThemeFile entry)
        {
            string fullPath = ResolveThemePath(entry.FileName);
            if (fullPath == null)
            {
                Logger.LogError("Missing theme file after searching the DLL folder and BepInEx/plugins: " + entry.FileName);
                yield break;
            }
            Logger.LogInfo("Loading " + entry.FileName + " from " + fullPath);

            // UnityWebRequest takes a URL, so the local path is turned into an absolute file URI.
            string url = new System.Uri(fullPath).AbsoluteUri;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Logger.LogError("Could not load " + entry.FileName + ": " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // The clip is named after its Theme, and a later load for the same Theme replaces
                // the earlier one in _clips.
                clip.name = entry.Theme.ToString();
                _clips[entry.Theme] = clip;
            }
        }

        /// <summary>
        /// The DLL folder is indexed before the plugins folder. Because IndexFolder keeps the first
        /// path for each name, a copy beside the DLL wins over one elsewhere under plugins.
        /// </summary>
        private void BuildThemePathIndex()
        {
            _themePaths = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            IndexFolder(pluginFolder);
            if (!string.Equals(pluginFolder, BepInEx.Paths.PluginPath, System.StringComparison.OrdinalIgnoreCase))
                IndexFolder(BepInEx.Paths.PluginPath);
            Logger.LogInfo("Audio search roots: DLL=" + pluginFolder + " | Plugins=" + BepInEx.Paths.PluginPath);
        }

        private void IndexFolder(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return;
            try
            {
                // Searches every subfolder. If the scan throws, nothing from this root is indexed,
                // but roots that were already indexed are kept.
                foreach (string path in Directory.GetFiles(root, "*.mp3", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(path);
                    if (!_themePaths.ContainsKey(name))
                        _themePaths[name] = path;
                }
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Could not scan audio folder " + root + ": " + e.Message);
            }
        }

        private string ResolveThemePath(string fileName)
        {
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            // These are checked in order: the Themes subfolder next to the DLL, the DLL folder,
            // then the same two under BepInEx plugins. The first file that exists wins; otherwise
            // the recursive index is used, and null means not found.
            string[] fixedCandidates =
            {
                Path.Combine(pluginFolder, "Themes", fileName),
                Path.Combine(pluginFolder, fileName),
                Path.Combine(BepInEx.Paths.PluginPath, "Themes", fileName),
                Path.Combine(BepInEx.Paths.PluginPath, fileName)
            };
            foreach (string path in fixedCandidates)
                if (File.Exists(path))
                    return path;
            return _themePaths != null && _themePaths.TryGetValue(fileName, out string indexedPath) ? indexedPath : null;
        }

        /// <summary>
        /// Called by the Harmony prefix once per match. Clearing _applied makes TryApply act on the
        /// new choice even when the clip it needs is not loaded yet.
        /// </summary>
        internal void SelectMatch(string p1, string p2)
        {
            _selected = ChooseTheme(p1, p2);
            _applied = false;
            Logger.LogInfo("Match theme selection: " + p1 + " vs " + p2 + " -> " + _selected);
            TryApply();
        }

        /// <summary>
        /// Rules are tried from most specific to least, and a disabled song falls through to the
        /// next rule. For Lincoln vs Trump, neither matchup rule applies, so the Lincoln branch
        /// returns RareLincoln or Lincoln and the Trump rule is never reached. If both Lincoln
        /// songs are off, the Trump rule decides. Unrecognised IDs give None.
        /// </summary>
        private Theme ChooseTheme(string p1, string p2)
        {
            bool p1Lincoln = Is(p1, "Lincoln");
            bool p2Lincoln = Is(p2, "Lincoln");
            bool p1Jfk = Is(p1, "JFK");
            bool p2Jfk = Is(p2, "JFK");
            bool p1Trump = IsTrump(p1);
            bool p2Trump = IsTrump(p2);

            if (((p1Lincoln && p2Jfk) || (p2Lincoln && p1Jfk)) && _enableLincolnVsJfk.Value) return Theme.LincolnVsJfk;
            if (p1Jfk && p2Jfk && _enableJfkMirror.Value) return Theme.JfkMirror;
            if (p1Trump && p2Trump && _enableTrumpMirror.Value) return Theme.TrumpMirror;
            if (p1Lincoln || p2Lincoln)
            {
                // For example, the default 5 becomes 0.05, so the Cats version plays when
                // Random.value falls below 0.05, about one match in twenty.
                float chance = Mathf.Clamp(_rareLincolnChance.Value, 0.0f, 100.0f) / 100.0f;
                if (_enableRareLincoln.Value && Random.value < chance) return Theme.RareLincoln;
                if (_enableLincoln.Value) return Theme.Lincoln;
            }
            if ((p1Jfk || p2Jfk) && _enableJfk.Value) return Theme.Jfk;
            if ((Is(p1, "Washington") || Is(p2, "Washington")) && _enableWashington.Value) return Theme.Washington;
            if ((Is(p1, "Nixon") || Is(p2, "Nixon")) && _enableNixon.Value) return Theme.Nixon;
            if ((IsObama(p1) || IsObama(p2)) && _enableObama.Value) return Theme.Obama;
            if ((IsTeddy(p1) || IsTeddy(p2)) && _enableTeddy.Value) return Theme.Teddy;
            if ((p1Trump || p2Trump) && _enableTrump.Value) return Theme.Trump;
            return Theme.None;
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison; a null id equals none of the wanted names.
        /// </summary>
        private static bool Is(string id, string wanted)
        {
            return string.Equals(id, wanted, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsObama(string id)
        {
            return Is(id, "Obama") || Is(id, "Obama TA");
        }

        private static bool IsTeddy(string id)
        {
            return Is(id, "Teddy") || Is(id, "BoxerTeddy") || Is(id, "RoboTeddy");
        }

        private static bool IsTrump(string id)
        {
            return Is(id, "Trump") || Is(id, "MGT") || Is(id, "Trump (Magical Girl)");
        }

        private void Update()
        {
            if (!_applied) TryApply();
        }

        /// <summary>
        /// Finds the music object by name each time. It returns without setting _applied when the
        /// object, its AudioSource or the selected clip is missing, so the next Update tries again.
        /// </summary>
        private void TryApply()
        {
            GameObject musicObject = GameObject.Find("Music");
            if (musicObject == null) return;

            AudioSource source = musicObject.GetComponent<AudioSource>();
            if (source == null) return;

            // When the source differs from the last one seen, its current clip becomes the one to
            // restore later.
            if (_music != source)
            {
                _music = source;
                _originalClip = source.clip;
            }

            if (_selected == Theme.None)
            {
                // The game's music is restarted only if a theme had replaced it; otherwise it is
                // left playing untouched.
                if (_originalClip != null && source.clip != _originalClip)
                {
                    source.Stop();
                    source.clip = _originalClip;
                    source.loop = true;
                    source.Play();
                }
                _applied = true;
                return;
            }

            if (!_clips.TryGetValue(_selected, out AudioClip chosen)) return;

            // If the same theme is already playing, as after two matches with the same pairing, it
            // keeps playing instead of restarting.
            if (source.clip != chosen)
            {
                source.Stop();
                source.clip = chosen;
                source.loop = true;
                source.Play();
            }
            _applied = true;
            Logger.LogInfo("Playing theme: " + _selected);
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }

    /// <summary>
    /// Pairs a Theme with the MP3 file name that LoadTheme resolves and loads for it.
    /// </summary>
    internal sealed class ThemeFile
    {
        internal readonly Theme Theme;
        internal readonly string FileName;

        internal ThemeFile(Theme theme, string fileName)
        {
            Theme = theme;
            FileName = fileName;
        }
    }

    internal static class ThemeFiles
    {
        /// <summary>
        /// The load list has one entry for each Theme except None, and its length is the total in
        /// the load log message.
        /// </summary>
        internal static readonly ThemeFile[] All =
        {
            new ThemeFile(Theme.Lincoln, "01_lincoln.mp3"),
            new ThemeFile(Theme.LincolnVsJfk, "02_lincoln_vs_jfk.mp3"),
            new ThemeFile(Theme.Jfk, "03_jfk.mp3"),
            new ThemeFile(Theme.Washington, "04_washington.mp3"),
            new ThemeFile(Theme.Nixon, "05_nixon.mp3"),
            new ThemeFile(Theme.Obama, "06_obama.mp3"),
            new ThemeFile(Theme.Teddy, "07_teddy.mp3"),
            new ThemeFile(Theme.JfkMirror, "08_jfk_mirror.mp3"),
            new ThemeFile(Theme.TrumpMirror, "09_trump_mirror.mp3"),
            new ThemeFile(Theme.Trump, "10_trump.mp3"),
            new ThemeFile(Theme.RareLincoln, "11_rare_lincoln.mp3")
        };
    }

    /// <summary>
    /// None means the game's own music is kept or restored.
    /// </summary>
    internal enum Theme
    {
        None,
        Lincoln,
        LincolnVsJfk,
        Jfk,
        Washington,
        Nixon,
        Obama,
        Teddy,
        JfkMirror,
        TrumpMirror,
        Trump,
        RareLincoln
    }

    /// <summary>
    /// Watches the game object whose FixedUpdate flags and timer mark the start of a match, and
    /// passes both fighters to the plugin.
    /// </summary>
    [HarmonyPatch(typeof(bigEnabler), "FixedUpdate")]
    internal static class MatchSelectionPatch
    {
        // Set once the match is chosen, and cleared when the condition stops holding.
        private static bool _chosen;

        private static void Prefix(bigEnabler __instance)
        {
            // The prefix runs before each FixedUpdate, but the match is chosen only on the first one
            // where the condition holds. Instance is checked because the patch can run before Awake
            // sets it or after the plugin is gone.
            if (!__instance.doEnable || __instance.timer <= 10)
            {
                // Clearing the flag lets the next match be selected once doEnable is true again
                // and the timer has passed 10.
                _chosen = false;
                return;
            }
            if (_chosen || Plugin.Instance == null) return;
            _chosen = true;
            Plugin.Instance.SelectMatch(CharacterId(__instance.p1asset), CharacterId(__instance.p2asset));
        }

        /// <summary>
        /// Takes the characterID from a PlayerInfo on the prefab or any child, including inactive
        /// ones. If there is none or it is empty, the prefab's name is used instead. A null prefab
        /// gives "Unknown", which matches no rule.
        /// </summary>
        private static string CharacterId(GameObject prefab)
        {
            if (prefab == null) return "Unknown";
            var info = prefab.GetComponent<PlayerInfo>();
            if (info == null) info = prefab.GetComponentInChildren<PlayerInfo>(true);
            return info == null || string.IsNullOrEmpty(info.characterID) ? prefab.name : info.characterID;
        }
    }
}
