using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RagnarokJobs.Creatures;
using RagnarokJobs.Dungeons;
using UnityEngine;
using UnityEngine.Networking;

namespace RagnarokJobs.Music;

/// Plays the mod's own music instead of the Valheim themes. Three rules:
///
/// - The song follows the biome: music for the biome you're standing in, fading over; the
///   game's own theme is stopped instead of playing over it.
/// - A living mini-boss within 20 meters plays his music instead of the biome's, with a
///   faster fade and without waiting for the silence between songs.
/// - Inside a dungeon its own song plays.
///
/// Songs switch with a fade out and a few seconds of silence between them.
///
/// The tracks are embedded mp3 resources under Bgm/: mvp_*.mp3 for the mini-bosses, the
/// others by biome or dungeon prefix (see Names). A biome can have more than one: it's
/// chosen at random.
public class ModMusic : MonoBehaviour
{
    /// <summary>
    /// Seconds for a full fade out: _fade moves from 1 to 0 at dt / FadeOut per frame, so 2.5 s at
    /// any frame rate, since dt is unscaled time.
    /// </summary>
    private const float FadeOut = 2.5f;
    private const float FadeIn = 2.0f;

    /// <summary>
    /// Peak share of the game's music volume: the final volume is SmoothStep(_fade) * 0.8 *
    /// m_masterMusicVolume.
    /// </summary>
    private const float Volume = 0.8f;
    /// <summary>
    /// The silence between songs is drawn anew in this range each time the source falls silent,
    /// e.g. 3.7 s.
    /// </summary>
    private const float BreakMin = 3.0f;
    private const float BreakMax = 5.0f;

    // A new biome counts only once the player has stayed in it this long: a quick
    // passage over a border does not change the song.
    private const float BiomeSettle = 2.0f;

    /// The distance at which the mini-boss theme starts.
    public const float MvpNear = 20f;

    /// The distance at which the mini-boss theme ends. The 10 meters between the two keep
    /// the theme from switching on and off while moving around a mini-boss.
    public const float MvpFar = 30f;

    /// The faster fade out when the mini-boss theme takes over.
    private const float MvpFadeOut = 1.0f;

    // Keys of the mini-boss and dungeon songs, outside the range of the game's biomes.
    private const Heightmap.Biome Mvp = (Heightmap.Biome)(1 << 30);
    /// <summary>
    /// Each dungeon key takes its own high bit, so no two keys are equal and none is one of the
    /// game's biome values listed in Names.
    /// </summary>
    private const Heightmap.Biome PayonDun = (Heightmap.Biome)(1 << 29);
    private const Heightmap.Biome GlastHeimDun = (Heightmap.Biome)(1 << 28);
    private const Heightmap.Biome GeffenDun = (Heightmap.Biome)(1 << 27);
    private const Heightmap.Biome PyramidDun = (Heightmap.Biome)(1 << 26);
    private const Heightmap.Biome AbbeyDun = (Heightmap.Biome)(1 << 25);
    private const Heightmap.Biome ThorDun = (Heightmap.Biome)(1 << 24);
    private const Heightmap.Biome OdinDun = (Heightmap.Biome)(1 << 23);

    /// The dungeons lie above this height.
    private const float DungeonFloor = 4000f;

    /// <summary>
    /// The single live component; Create never makes a second one while it exists.
    /// </summary>
    private static ModMusic _instance;

    /// The track resources by biome. A biome can have more than one.
    private static Dictionary<Heightmap.Biome, List<string>> _tracks;

    /// <summary>
    /// Clips by resource name, kept for the component's life so a track is loaded only once; a
    /// failed load is stored as null.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _clips = new();
    private AudioSource _source;

    /// The current biome, settled: no ping-pong when the player stands on a border.
    private Heightmap.Biome _biome;

    /// <summary>
    /// The raw biome under the player, not yet settled; _seenSince is when it last changed.
    /// </summary>
    private Heightmap.Biome _seen;

    /// The biome whose song is heard now.
    private Heightmap.Biome? _playing;

    private float _seenSince;
    /// <summary>
    /// 0..1 fade level, shaped by SmoothStep into the volume; set to 0 on each new song.
    /// </summary>
    private float _fade;
    private float _break;
    /// <summary>
    /// Time the source fell silent, or -1 while music plays, the game's theme plays, or a clip is
    /// loading.
    /// </summary>
    private float _silentSince = -1f;

    /// The last title played: it is not repeated right away.
    private string _last;

    /// The title being loaded now.
    private string _loading;

    /// The player is in range of a mini-boss (with hysteresis, see above).
    private bool _mvpNear;

    /// The song of the dungeon the player is in (DungeonDef.Music), if any.
    private Heightmap.Biome? _dungeon;

    /// <summary>
    /// Next unscaled time for each scan; both run every 0.5 s rather than each frame.
    /// </summary>
    private float _nextMvpCheck;
    private float _nextDungeonCheck;

    /// Our music is playing: the game's own must not start nor play in the background.
    public static bool Active =>
        _instance && ModConfig.UseModMusic.Value && Player.m_localPlayer &&
        (MvpTheme || DungeonTheme ||
         Tracks.ContainsKey(_instance._biome));

    /// The player is in range of a mini-boss and there is a title for it: the patch uses it
    /// to block the Valheim theme over ours. Follows the option.
    public static bool MvpTheme =>
        _instance && _instance._mvpNear && ModConfig.UseModMusic.Value && Tracks.ContainsKey(Mvp);

    /// The player is in a dungeon that has its title: blocks the Valheim theme over
    /// ours the same way.
    public static bool DungeonTheme =>
        _instance && _instance._dungeon.HasValue && ModConfig.UseModMusic.Value &&
        Tracks.ContainsKey(_instance._dungeon.Value);

    public static void Create()
    {
        // A second call keeps the existing object, so there is never more than one source.
        if (_instance) return;
        var go = new GameObject("RO_ModMusic");
        // The object survives scene loads, so the music goes on across them.
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<ModMusic>();
    }

    public static void Destroy()
    {
        if (_instance) Destroy(_instance.gameObject);
        _instance = null;
    }

    private static Dictionary<Heightmap.Biome, List<string>> Tracks
    {
        get
        {
            // Built once on first use from the assembly's resources; later resources are never
            // seen.
            if (_tracks != null) return _tracks;
            _tracks = new Dictionary<Heightmap.Biome, List<string>>();
            foreach (var res in typeof(ModMusic).Assembly.GetManifestResourceNames())
            {
                if (!res.StartsWith("Bgm/") || !res.EndsWith(".mp3")) continue;
                var file = res.Substring("Bgm/".Length);
                if (file.StartsWith("mvp_"))
                {
                    // Every mvp_ file goes in one shared list, whatever boss it was named for.
                    if (!_tracks.TryGetValue(Mvp, out var all))
                        _tracks[Mvp] = all = new List<string>();
                    all.Add(res);
                    continue;
                }

                // Names is scanned in order and the first match wins; the break stops a file from
                // entering two lists.
                foreach (var (part, biome) in Names)
                {
                    // The "_" keeps a prefix from matching a longer name that starts with it.
                    if (file.StartsWith(part + "_") || file == part + ".mp3")
                    {
                        if (!_tracks.TryGetValue(biome, out var all))
                            _tracks[biome] = all = new List<string>();
                        all.Add(res);
                        break;
                    }
                }
            }

            return _tracks;
        }
    }

    private void Awake()
    {
        _source = gameObject.AddComponent<AudioSource>();
        // No looping: when a song ends the source falls silent, the break runs, and Play picks the
        // next title.
        _source.loop = false;
        // Fully 2D, so the music does not fade with the player's distance from this object.
        _source.spatialBlend = 0f;
        // Highest priority: other sounds never cut the music off.
        _source.priority = 0;
        // Reverb zones in caves and dungeons would otherwise colour the music.
        _source.bypassReverbZones = true;
        _source.playOnAwake = false;
    }

    private void OnDestroy()
    {
        foreach (var clip in _clips.Values)
            if (clip) Destroy(clip);
    }

    private void Update()
    {
        // Unscaled time, so fades and breaks keep going while the game's time scale is changed.
        var dt = Time.unscaledDeltaTime;
        var music = MusicMan.instance;
        // The music mixer is known only once MusicMan exists.
        if (music && !_source.outputAudioMixerGroup)
            _source.outputAudioMixerGroup = music.m_musicMixer;

        UpdateBiome();
        UpdateMvp();
        UpdateDungeon();

        // While the game's own theme is still playing, nothing of ours starts; the patches stop
        // that theme instead.
        var vanilla = music && music.m_musicSource && music.m_musicSource.isPlaying;
        Heightmap.Biome? wanted =
            Active && !vanilla && !CinematicsManager.IsPlaying()
                // The order: mini-boss, dungeon, biome.
                ? MvpTheme ? Mvp : DungeonTheme ? _dungeon!.Value : _biome
                : null;

        // Another song is wanted: fade out (faster for the mini-boss theme) and stop.
        if (_source.isPlaying && wanted != _playing)
        {
            // Uses the faster fade whenever the mini-boss theme is on, e.g. 1 s instead of 2.5 s
            // to silence.
            _fade = Mathf.MoveTowards(_fade, 0f,
                dt / (MvpTheme ? MvpFadeOut : FadeOut));
            if (_fade <= 0f)
            {
                // The source is stopped only once the fade reaches 0, so a song never cuts off at
                // full volume.
                _source.Stop();
                _playing = null;
            }
        }
        else if (_source.isPlaying)
            _fade = Mathf.MoveTowards(_fade, 1f, dt / FadeIn);
        else if (wanted != _playing)
            _playing = null;

        // Loading and the game's theme count as sound, so the break is measured only from true
        // silence.
        if (_source.isPlaying || vanilla || _loading != null)
            _silentSince = -1f;
        else if (_silentSince < 0f)
        {
            // A few seconds of silence between one song and the next.
            _silentSince = Time.unscaledTime;
            // A fresh break length is drawn only at the moment silence begins.
            _break = UnityEngine.Random.Range(BreakMin, BreakMax);
        }

        // The mini-boss theme and a song that goes on in the same place don't wait for the silence.
        if (wanted.HasValue && !_source.isPlaying && _loading == null &&
            (_playing == wanted || wanted == Mvp ||
             Time.unscaledTime - _silentSince >= _break))
            StartCoroutine(Play(wanted.Value));

        // Follows the game's music volume setting.
        _source.volume = Mathf.SmoothStep(0f, 1f, _fade) * Volume * MusicMan.m_masterMusicVolume;
    }

    /// If a living mini-boss is within range (`MvpFar` once its theme plays), its song
    /// replaces the biome's. The dead ones don't count.
    private void UpdateMvp()
    {
        // Throttled to twice a second; in between, the last answer stands.
        if (Time.unscaledTime < _nextMvpCheck) return;
        _nextMvpCheck = Time.unscaledTime + 0.5f;

        var player = Player.m_localPlayer;
        if (!player || player.IsDead())
        {
            _mvpNear = false;
            return;
        }

        // Range widens from 20 to 30 m once the theme is on, so it only ends after the player
        // moves 10 m past its start.
        var range = _mvpNear ? MvpFar : MvpNear;
        var near = false;
        foreach (var c in Character.GetAllCharacters())
            if (c && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) <= range &&
                RoMvps.Of(c) != null)
            {
                near = true;
                break;
            }

        _mvpNear = near;
    }

    /// The player is inside a dungeon that has its own title. Checked twice a second: it
    /// only answers to going in or out.
    private void UpdateDungeon()
    {
        // Throttled to twice a second like the mini-boss scan.
        if (Time.unscaledTime < _nextDungeonCheck) return;
        _nextDungeonCheck = Time.unscaledTime + 0.5f;

        var player = Player.m_localPlayer;
        var def = player && player.transform.position.y > DungeonFloor
            ? RoDungeonState.Of(player.transform.position)?.Def
            : null;
        // Reset on each check: any scan that finds no dungeon, or no matching song, clears the
        // theme.
        _dungeon = null;
        if (def == null) return;
        // No break here: if two Names entries shared a prefix, the last one would win.
        foreach (var (name, biome) in Names)
            if (name == def.Music)
                _dungeon = biome;
    }

    /// The biome heard now: a change counts once it has lasted a few seconds.
    private void UpdateBiome()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var now = player.GetCurrentBiome();
        if (now != _seen)
        {
            _seen = now;
            _seenSince = Time.unscaledTime;
        }

        // The first biome seen is taken at once, so the first song does not wait for the 2 s
        // settle.
        if (_biome == Heightmap.Biome.None || Time.unscaledTime - _seenSince >= BiomeSettle)
            _biome = _seen;
    }

    /// A title picked at random among the biome's (different from the last one). The
    /// first play loads it, the following ones take it from memory.
    private IEnumerator Play(Heightmap.Biome biome)
    {
        // Only called for a key that Tracks holds, so the lookup does not throw.
        var list = Tracks[biome];
        var pick = list[UnityEngine.Random.Range(0, list.Count)];
        // With a single title the repeat rule is skipped, else the loop would never end.
        if (list.Count > 1)
            while (pick == _last)
                pick = list[UnityEngine.Random.Range(0, list.Count)];

        if (!_clips.TryGetValue(pick, out var clip))
        {
            // Set while loading so Update starts no second coroutine for the same or another
            // title.
            _loading = pick;
            yield return Load(pick, c => clip = c);
            _loading = null;
            _clips[pick] = clip;
        }

        // A failed load plays nothing; the null clip stays cached, so that title is never retried.
        if (!clip) yield break;
        _last = pick;
        _playing = biome;
        _fade = 0f;
        _source.clip = clip;
        _source.time = 0f;
        _source.Play();
        Plugin.Log.LogInfo(
            $"Music: {pick.Substring("Bgm/".Length)} ({(biome == Mvp ? "MVP" : biome == _dungeon ? "dungeon" : biome.ToString())})");
    }

    /// Loads the clip from the cached mp3 file, streamed.
    private static IEnumerator Load(string resource, Action<AudioClip> done)
    {
        string uri;
        try
        {
            // Unity's web request can only stream from a file or URL, so the embedded mp3 is first
            // written to disk.
            uri = Cache(resource);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Music {resource}: can't write the cache ({e.Message})");
            done(null);
            yield break;
        }

        using var request =
            UnityWebRequestMultimedia.GetAudioClip(new Uri(uri).AbsoluteUri, AudioType.MPEG);
        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Music {resource}: {request.error}");
            done(null);
            yield break;
        }

        var clip = DownloadHandlerAudioClip.GetContent(request);
        clip.name = "RO_" + resource.Substring("Bgm/".Length);
        done(clip);
    }

    /// Writes the mp3 into the BepInEx cache. A file of the same size is kept as it is.
    private static string Cache(string resource)
    {
        // The size test is the only staleness check: a changed file of equal size is kept.
        using var stream = typeof(ModMusic).Assembly.GetManifestResourceStream(resource);
        var dir = Path.Combine(Paths.CachePath, "RagnarokJobs", "bgm");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, resource.Substring("Bgm/".Length));
        if (File.Exists(path) && new FileInfo(path).Length == stream.Length)
            return path;
        using var file = File.Create(path);
        stream.CopyTo(file);
        return path;
    }

    // The songs: the prefix of the Bgm file, the biome or dungeon that plays it.
    private static readonly (string Part, Heightmap.Biome Biome)[] Names =
    {
        ("payon_dun", PayonDun),
        ("gl_dun", GlastHeimDun),
        ("geffen_dun", GeffenDun),
        ("pyramid_dun", PyramidDun),
        ("abbey_dun", AbbeyDun),
        ("thor_dun", ThorDun),
        ("odin_dun", OdinDun),
        ("meadow", Heightmap.Biome.Meadows),
        ("forest", Heightmap.Biome.BlackForest),
        ("swamp", Heightmap.Biome.Swamp),
        ("mountain", Heightmap.Biome.Mountain),
        ("plains", Heightmap.Biome.Plains),
        ("mist", Heightmap.Biome.Mistlands),
        ("ash", Heightmap.Biome.AshLands),
        ("north", Heightmap.Biome.DeepNorth),
        ("ocean", Heightmap.Biome.Ocean),
    };
}

// The Valheim theme is stopped while the mini-boss or dungeon theme plays.
[HarmonyPatch(typeof(MusicMan), nameof(MusicMan.UpdateCurrentMusic))]
public static class ModMusicMvpPatch
{
    private static bool Prefix(MusicMan __instance)
    {
        // With no mini-boss or dungeon theme, or during a cinematic, the game runs as usual.
        if ((!ModMusic.MvpTheme && !ModMusic.DungeonTheme) || CinematicsManager.IsPlaying()) return true;
        if (__instance.GetCurrentMusic() != "")
            __instance.StopMusic();
        return false;
    }
}

// The biome music too, while ours plays.
[HarmonyPatch(typeof(MusicMan), nameof(MusicMan.HandleEnvironmentMusic))]
public static class ModMusicEnvironmentPatch
{
    private static bool Prefix(MusicMan __instance, ref bool __result)
    {
        // Claims the environment music was handled, so the game does not go on to pick its own.
        if (!ModMusic.Active) return true;
        // If Valheim has already started something, we stop it.
        if (__instance.GetCurrentMusic() != "")
            __instance.StopMusic();
        __result = true;
        return false;
    }
}

// Triggered music is held back while ours plays.
[HarmonyPatch(typeof(MusicMan), nameof(MusicMan.TriggerMusic))]
public static class ModMusicTriggerPatch
{
    /// <summary>
    /// Returning false skips the original method, so the triggered music is dropped rather than
    /// queued.
    /// </summary>
    private static bool Prefix(string name)
    {
        // "menu" and "respawn" still play; everything else waits.
        return !ModMusic.Active || name is "menu" or "respawn";
    }
}
