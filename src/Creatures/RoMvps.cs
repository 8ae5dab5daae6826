/*
 * Runs the MvP boss lifecycle across server and clients through routed RPCs. Clients report their
 * position (ReportActivity), use a summoning item (Call), or a cleared dungeon calls its boss
 * (CallInDungeon). The server checks each request with CanAppear, holds the MvP in Pending for a
 * minute, clears its old timer key and broadcasts a spawn that only the requesting client
 * instantiates. On death the dying side places a persistent tomb and broadcasts the death, and the
 * server writes a world global key with the respawn time and place, which TombInfo and Remaining
 * read back on every side. ServerTick removes MvPs nobody has been near and keeps the dungeon
 * "out" key current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using RagnarokJobs.Dungeons;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// MvPs: one per kind, announced spawn, biome lottery, summoning items,
    /// dungeon calls, tomb on death, global respawn timer.
    public static class RoMvps
    {
        /// <summary>
        /// Register looks this prefab name up first and builds the tomb only when it does not
        /// already exist.
        /// </summary>
        public const string TombName = "RO_MvpTomb";

        /// <summary>
        /// RPC names; RegisterRpc removes each by its stable hash before registering, so calling it
        /// again leaves a single handler per name.
        /// </summary>
        private const string ActivityRpc = "RO_MvpActivity";
        private const string SpawnRpc = "RO_MvpSpawn";
        private const string DiedRpc = "RO_MvpDied";
        private const string CallRpc = "RO_MvpCall";
        private const string RefusedRpc = "RO_MvpRefused";
        private const string DungeonCallRpc = "RO_MvpDungeonCall";
        private const string DungeonNoteRpc = "RO_MvpDungeonNote";
        /// <summary>
        /// Minimum Unity Time.time seconds between two activity reports from one client.
        /// </summary>
        private const float ActivityInterval = 10f;

        /// Seconds with no player within NearRange before a spawned MvP is
        /// removed.
        private const float LeaveAfter = 600f;

        /// <summary>
        /// Horizontal (XZ) distance in metres that PlayerNear counts as near.
        /// </summary>
        private const float NearRange = 120f;

        /// Every MvP.
        public static readonly RoMvpDef[] All =
        {
            Nidhoggr.Mvp, Beelzebub.Mvp, Beelzebub.KingMvp, Osiris.Mvp, Eddga.Mvp,
            Drake.Mvp, Garm.Mvp, OrcLord.Mvp, GoldenThiefBug.Mvp, Ifrit.Mvp,
            Randgris.Mvp, MoonlightFlower.Mvp, DarkLord.Mvp, Dracula.Mvp,
            SatanMorroc.Mvp, StormyKnight.Mvp,
        };

        /// <summary>
        /// Set inside Register once vanilla prefabs are ready; while it is null, OnMvpDeath places
        /// no tomb.
        /// </summary>
        public static GameObject Tomb { get; private set; }

        /// <summary>
        /// Start far in the past so the first report and the first call are never throttled.
        /// </summary>
        private static float _lastReport = -999f;
        private static float _lastCall = -999f;

        /// Server side: MvPs rolled or called but not yet seen, held until this
        /// ZNet time.
        private static readonly Dictionary<RoMvpDef, double> Pending = new();

        /// <summary>
        /// Server time each living MvP's ZDO last had a player near, or was first seen; ServerTick
        /// removes an entry only when it despawns that MvP.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> LastNear = new();

        /// <summary>
        /// Full key is this prefix plus mvp.Key, with the value "x z" after it.
        /// </summary>
        private const string OutPrefix = "ro_mvp_out_";


        /// <summary>
        /// Compares the component's RoMobs mob by reference with each definition's Mob; returns
        /// null for anything that is not an MvP.
        /// </summary>
        public static RoMvpDef Of(Component c)
        {
            var mob = RoMobs.Of(c);
            if (mob == null)
                return null;
            foreach (var d in All)
                if (ReferenceEquals(d.Mob, mob))
                    return d;
            return null;
        }

        /// <summary>
        /// Linear search by Key; a null result makes every RPC handler ignore the message.
        /// </summary>
        public static RoMvpDef ByKey(string key)
        {
            foreach (var d in All)
                if (d.Key == key)
                    return d;
            return null;
        }

        /// <summary>
        /// For each built MvP, strips any earlier RoMvpBrain (matched by type name) before adding
        /// one, so running this again still leaves exactly one brain, then swaps in RoMvpAura.
        /// </summary>
        public static void Register()
        {
            VanillaPrefabs.WhenReady(() =>
            {
                foreach (var mvp in All)
                {
                    if (!mvp.Mob.Built) continue;
                    foreach (var old in mvp.Mob.Built.GetComponents<MonoBehaviour>())
                        if (old && old.GetType().Name == "RoMvpBrain")
                            UnityEngine.Object.DestroyImmediate(old, true);
                    mvp.Mob.Built.AddComponent<RoMvpBrain>();
                    RoMobs.Replace<RoMvpAura>(mvp.Mob.Built);
                }
                Tomb = VanillaPrefabs.Existing(TombName) ?? BuildTomb();
            });
        }

        /// <summary>
        /// Starts from an empty Jotunn prefab and drops its renderer, mesh filter and default
        /// collider.
        /// </summary>
        private static GameObject BuildTomb()
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(TombName);
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>(), true);
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>(), true);
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>(), true);
            var col = prefab.AddComponent<BoxCollider>();
            col.size = new Vector3(0.8f, 1.3f, 0.5f);
            // The centre sits at half the 1.3 height, so the box rests on the pivot rather than
            // sinking into the ground.
            col.center = new Vector3(0f, 0.65f, 0f);
            // Persistent net view, so placed tombs are saved with the world.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<RoMvpTomb>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
            return prefab;
        }

        public static void RegisterRpc()
        {
            // Does nothing until ZRoutedRpc exists.
            if (ZRoutedRpc.instance == null)
                return;
            foreach (var rpc in new[] { ActivityRpc, SpawnRpc, CallRpc, RefusedRpc, DiedRpc,
                         DungeonCallRpc, DungeonNoteRpc })
                ZRoutedRpc.instance.m_functions.Remove(rpc.GetStableHashCode());
            ZRoutedRpc.instance.Register<Vector3>(ActivityRpc, OnActivity);
            ZRoutedRpc.instance.Register<string, Vector3, long, bool>(SpawnRpc, OnSpawn);
            ZRoutedRpc.instance.Register<string, Vector3>(CallRpc, OnCall);
            ZRoutedRpc.instance.Register<string>(RefusedRpc,
                (long _, string text) => Refuse(text));
            ZRoutedRpc.instance.Register<string, Vector3, string>(DiedRpc, OnDied);
            ZRoutedRpc.instance.Register<string, Vector3, Vector3>(DungeonCallRpc, OnDungeonCall);
            ZRoutedRpc.instance.Register<Vector3, string>(DungeonNoteRpc, OnDungeonNote);
        }

        /// <summary>
        /// Server world time in seconds, or 0 when there is no ZNet.
        /// </summary>
        private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;

        /// "time x z", culture-invariant: a comma culture corrupts it.
        public static bool TombInfo(RoMvpDef mvp, out double respawnAt, out Vector3 at)
        {
            // The global key's value after the MvP key is "respawnTime x z", as OnDied writes it.
            // A missing key or fewer than three parsable parts gives false. The returned position
            // always has y 0.
            respawnAt = 0d;
            at = Vector3.zero;
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(mvp.Key, out var v))
                return false;
            var part = v.Split(' ');
            if (part.Length < 3
                || !double.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out respawnAt)
                || !float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return false;
            at = new Vector3(x, 0f, z);
            return true;
        }

        /// Seconds left on the shared timer, or -1 if no timer is set.
        public static double Remaining(RoMvpDef mvp)
            => TombInfo(mvp, out var t, out _) ? Math.Max(0d, t - Now) : -1d;

        public static string Duration(double seconds)
        {
            // Rounds up to whole minutes: 90 s gives ceil(1.5) = 2, so "2m"; 3725 s gives
            // ceil(62.08) = 63, so "1h 03m".
            var m = (int)Math.Ceiling(seconds / 60d);
            return m < 60 ? $"{m}m" : $"{m / 60}h {m % 60:00}m";
        }

        /// Sends the player's position to the server for the biome roll.
        public static void ReportActivity(Vector3 at)
        {
            // Client side: skipped when the feature is off, the world is not up, or the player is
            // in an interior.
            if (!ModConfig.RoMvps || ZRoutedRpc.instance == null || WorldGenerator.instance == null)
                return;
            if (Character.InInterior(at))
                return;
            // _lastReport moves only when a report is actually sent, so time spent in biomes with
            // no eligible MvP does not start the 10 s wait.
            if (Time.time - _lastReport < ActivityInterval)
                return;
            var biome = WorldGenerator.instance.GetBiome(at);
            var roll = false;
            // Sends only if some built, non-summoned MvP lives in this biome; dungeon MvPs also
            // count here, but the server skips them.
            foreach (var mvp in All)
                roll |= mvp.Mob.Built && !mvp.Summoned && (mvp.Mob.Biome & biome) != 0;
            if (!roll)
                return;
            _lastReport = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActivityRpc, at);
        }

        private static void OnActivity(long sender, Vector3 at)
        {
            // The server repeats the feature and interior checks and rolls for itself.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !ModConfig.RoMvps)
                return;
            if (Character.InInterior(at))
                return;
            var biome = WorldGenerator.instance.GetBiome(at);
            foreach (var mvp in All)
            {
                if (mvp.Dungeon || mvp.Summoned || !mvp.Mob.Built
                    || (mvp.Mob.Biome & biome) == 0 || !CanAppear(mvp))
                    continue;
                // Horizontal distance from the world origin in km. With BaseChance 0.001,
                // ChancePerKm 0.002, 5 km out and MvpSpawnChance 1, the chance is 0.011, so 1.1%
                // per report.
                var dist = new Vector2(at.x, at.z).magnitude / 1000f;
                var chance = (mvp.BaseChance + mvp.ChancePerKm * dist) * ModConfig.MvpSpawnChance;
                if (UnityEngine.Random.value >= chance)
                    continue;
                // Held for a minute until it shows up.
                Pending[mvp] = Now + 60d;
                // CanAppear has already confirmed the timer ran out; removing the key drops the
                // old tomb record, so TombInfo reports no timer while this one is out.
                if (ZoneSystem.instance.GetGlobalKey(mvp.Key))
                    ZoneSystem.instance.RemoveGlobalKey(mvp.Key);
                Plugin.Log.LogInfo($"{mvp.Mob.Name} appears near {at} ({chance:P2} roll, {dist:0.0} km out)");
                // The reporting client's ID goes out as spawner so only that client instantiates
                // it; called is false.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SpawnRpc,
                    mvp.Key, at, sender, false);
                // Returns after the first success, so one report spawns at most one MvP, and
                // earlier entries in All roll first.
                return;
            }
        }

        /// Dead Branch / summoning item: calls the MvP near the player and
        /// shares the respawn timer with the biome roll.
        public static void Call(RoMvpDef mvp, Player p)
        {
            if (ZRoutedRpc.instance == null || !mvp.Mob.Built)
                return;
            // Summoned items need the player outdoors and below y 4000; branch MvPs need the
            // player outdoors in one of the MvP's biomes.
            if (mvp.Summoned
                ? p.InInterior() || p.transform.position.y > 4000f
                : p.InInterior() || (WorldGenerator.instance.GetBiome(p.transform.position) & mvp.Mob.Biome) == 0)
            {
                Refuse(mvp.Summoned
                    ? "The " + mvp.CallItemName + " stays shut: break it under the open sky."
                    : "The branch only stirs in the " + mvp.BiomeName + ".");
                return;
            }
            // Early client check of the shared timer; OnCall checks again on the server.
            var left = Remaining(mvp);
            if (left > 0)
            {
                Refuse(Resting(mvp, left));
                return;
            }
            if (Time.time - _lastCall < 3f) // spam guard until the branch is consumed
                return;
            _lastCall = Time.time;
            // The item is not consumed here; OnSpawn uses it up only after the server accepts.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), CallRpc,
                mvp.Key, p.transform.position);
        }

        private static string Resting(RoMvpDef mvp, double left)
        {
            // The wording depends on whether the MvP is summoned by its own item or called with a
            // branch.
            if (!mvp.Summoned)
                return "The branch stays cold: what sleeps in it can't wake for another " + Duration(left) + ".";
            return "The " + mvp.CallItemName + " stays shut: what it holds can't rise for another " + Duration(left) + ".";
        }

        private static void OnCall(long sender, string key, Vector3 at)
        {
            var mvp = ByKey(key);
            if (!ZNet.instance || !ZNet.instance.IsServer() || mvp == null || !mvp.Mob.Built)
                return;
            // The first failing check sets the reason, in order: feature off, timer still running,
            // then pending or already alive.
            string reason = null;
            if (!ModConfig.RoMvps)
                reason = "The branch stays cold.";
            else if (Remaining(mvp) > 0)
                reason = Resting(mvp, Remaining(mvp));
            else if (!CanAppear(mvp))
                reason = mvp.Summoned
                    ? "The " + mvp.CallItemName + " stays shut: " + mvp.Title + " is already loose."
                    : "The branch stays cold: " + mvp.Title + " is already out in the " + mvp.BiomeName + ".";
            if (reason != null)
            {
                // A refusal goes only to the caller, whose client shows it centre screen.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RefusedRpc, reason);
                return;
            }
            Pending[mvp] = Now + 60d;
            if (ZoneSystem.instance.GetGlobalKey(mvp.Key))
                ZoneSystem.instance.RemoveGlobalKey(mvp.Key);
            Plugin.Log.LogInfo($"{mvp.Mob.Name} called with a Dead Branch at {at}");
            // called is true, so the caller's client consumes the item and spawns the MvP closer.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SpawnRpc,
                mvp.Key, at, sender, true);
        }

        /// A cleared dungeon calls its MvP.
        public static void CallInDungeon(RoMvpDef mvp, Vector3 gate, Vector3 at)
        {
            // Only for dungeon MvPs; gate is used just for the server log, and at is the spawn
            // point.
            if (ZRoutedRpc.instance == null || !mvp.Mob.Built || !mvp.Dungeon)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), DungeonCallRpc,
                mvp.Key, gate, at);
        }

        private static void OnDungeonCall(long sender, string key, Vector3 gate, Vector3 at)
        {
            var mvp = ByKey(key);
            if (!ZNet.instance || !ZNet.instance.IsServer() || mvp == null || !mvp.Dungeon
                || !mvp.Mob.Built)
                return;
            // Fails silently: no refusal reaches the dungeon's players.
            if (!CanAppear(mvp))
                return;
            Pending[mvp] = Now + 60d;
            if (ZoneSystem.instance.GetGlobalKey(mvp.Key))
                ZoneSystem.instance.RemoveGlobalKey(mvp.Key);
            // Marked out at the spawn point before the mob exists; KeepOutKey later clears the key
            // once neither form is alive.
            MarkOut(mvp, at);
            Plugin.Log.LogInfo($"{mvp.Mob.Name} called by a cleared dungeon at {gate.x:0}, {gate.z:0}");
            // called is false; Spawn skips its ring search for dungeon MvPs, so they appear
            // exactly at the given point.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SpawnRpc,
                mvp.Key, at, sender, false);
        }

        /// Shows a message to players inside the dungeon near the gate.
        public static void NoteInDungeon(Vector3 gate, string text)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DungeonNoteRpc, gate, text);
        }

        private static void OnDungeonNote(long sender, Vector3 gate, string text)
        {
            var p = Player.m_localPlayer;
            // Shown only to players at or above y 4000 and within RoDungeonState.Reach of the gate
            // horizontally.
            if (!p || p.transform.position.y < 4000f || Utils.DistanceXZ(p.transform.position, gate) > RoDungeonState.Reach)
                return;
            Refuse(text);
        }

        private static void Refuse(string text)
        {
            // Does nothing when there is no MessageHud.
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private static bool CanAppear(RoMvpDef mvp)
        {
            // Three things block an appearance: an unexpired Pending hold, a running respawn
            // timer, or a living ZDO of the MvP or its other Form.
            if (Pending.TryGetValue(mvp, out var hold) && Now < hold)
                return false;
            if (Remaining(mvp) > 0)
                return false;
            return Living(mvp.Mob.Prefab).Count == 0 && (mvp.Form == null || Living(mvp.Form.Prefab).Count == 0);
        }

        private static List<ZDO> Living(string prefab)
        {
            var all = new List<ZDO>();
            var idx = 0;
            // Pages through ZDOMan's iterative search until it reports completion, collecting
            // every ZDO of this prefab.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref idx)) { }
            return all;
        }

        private static void OnSpawn(long sender, string key, Vector3 at, long spawner, bool called)
        {
            var mvp = ByKey(key);
            if (mvp == null)
                return;
            // Every client shows the announcement and plays the appear sound.
            Announce(mvp.Summoned
                ? "The " + mvp.CallItemName + " breaks... " + mvp.Title + " has risen!"
                : called
                    ? "A Dead Branch breaks... " + mvp.Title + " has appeared in the " + mvp.BiomeName + "!"
                    : mvp.Title + " has appeared in the " + mvp.BiomeName + "!",
                "mvp_appear");
            // Only the client whose session ID equals spawner and that has a local player spawns,
            // so the MvP is created once.
            if (spawner != ZDOMan.GetSessionID() || !Player.m_localPlayer)
                return;
            // Only a called spawn uses up an item.
            if (called)
                DeadBranches.UseUp(mvp);
            // Spawned at a distance, facing the spot it was called to.
            Spawn(mvp, at, mvp.Summoned ? 16f : called ? 6f : 20f);
        }

        private static void Spawn(RoMvpDef mvp, Vector3 at, float distance)
        {
            // Tries up to 12 random directions at distance to 1.5 × distance (20–30 m for a rolled
            // spawn) and takes the first whose ground is more than 0.3 above water. If all fail,
            // or for dungeon MvPs, it spawns exactly at the given point.
            var pos = at;
            for (var i = 0; i < 12 && !mvp.Dungeon; i++)
            {
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                var try1 = at + dir * UnityEngine.Random.Range(distance, distance * 1.5f);
                try1.y = ZoneSystem.instance.GetGroundHeight(try1);
                if (try1.y > ZoneSystem.instance.m_waterLevel + 0.3f)
                {
                    pos = try1;
                    break;
                }
            }
            // When pos equals at, away is zero, and the identity rotation avoids LookRotation on a
            // zero vector.
            var away = at - pos;
            away.y = 0f;
            var mon = UnityEngine.Object.Instantiate(mvp.Mob.Built, pos,
                    away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity)
                .GetComponent<Character>();
            if (mon)
                mon.SetLevel(1);
            Plugin.Log.LogInfo($"{mvp.Mob.Name} spawned at {pos}");
        }

        /// Leaves a tomb and reports the death so the shared respawn timer starts.
        internal static void OnMvpDeath(Character c, RoMvpDef mvp)
        {
            // Falls back to "someone" when the last hit did not come from a player.
            var killer = (c.m_lastHit?.GetAttacker() as Player)?.GetPlayerName() ?? "someone";
            var brain = c.GetComponent<RoMvpBrain>();
            if (brain)
                brain.DismissSlaves();
            var at = c.transform.position;
            if (Tomb)
            {
                var pos = at;
                // Open-world tombs snap to terrain height; dungeon tombs keep the height of the
                // death.
                if (!mvp.Dungeon)
                    pos.y = ZoneSystem.instance.GetGroundHeight(at);
                var zdo = UnityEngine.Object.Instantiate(Tomb, pos,
                    Quaternion.Euler(0f, c.transform.eulerAngles.y, 0f)).GetComponent<ZNetView>().GetZDO();
                // Key, killer and server placement time go on the tomb's ZDO; the time is narrowed
                // to float.
                zdo.Set("ro_mvp", mvp.Key);
                zdo.Set("ro_mvp_killer", killer);
                zdo.Set("ro_mvp_born", (float)Now);
            }
            if (mvp.Dungeon)
                RoDungeonState.Of(at)?.MvpKilled();
            // Broadcast to everybody; only the server writes the timer in OnDied.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DiedRpc, mvp.Key, at, killer);
        }

        private static void OnDied(long sender, string key, Vector3 at, string killer)
        {
            var mvp = ByKey(key);
            if (mvp == null)
                return;
            var hours = ModConfig.MvpRespawnHours;
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                // Clears the hold so that from now on only the respawn timer blocks this MvP.
                Pending.Remove(mvp);
                // Writes "key respawnTime x z" in the invariant culture with at most one decimal,
                // e.g. x 123.46 becomes "123.5". Setting it replaces any earlier timer for this
                // key.
                var v = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#} {2:0.#} {3:0.#}",
                    mvp.Key, Now + hours * 3600d, at.x, at.z);
                ZoneSystem.instance.SetGlobalKey(v);
                Plugin.Log.LogInfo($"{mvp.Mob.Name} killed by {killer} at {at}: back in {hours:0.#} h");
            }
            // Every client announces the kill and plays the tomb sound at the death position.
            Announce(killer + " has defeated " + mvp.Title + "!", null);
            RoClientAudio.Play(RoClientAudio.Get(@"data\wav\mvp_tomb.wav"), at, 1f);
        }

        private static void Announce(string text, string sound)
        {
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            // The sound plays at the local player, so it is skipped where there is none.
            if (sound != null && Player.m_localPlayer)
                RoClientAudio.Play(RoClientAudio.Get(@"data\wav\" + sound + ".wav"),
                    Player.m_localPlayer.transform.position, 1f);
        }

        /// MvPs get their own sweep: 10 min with nobody near, gone.
        internal static void ServerTick()
        {
            // Server only; this sweep is separate from any other despawning of creatures.
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            var now = Now;
            foreach (var mvp in All)
            {
                if (!mvp.Mob.Built)
                    continue;
                foreach (var zdo in Living(mvp.Mob.Prefab))
                {
                    var pos = zdo.GetPosition();
                    // A player nearby, or a first sighting, resets the clock, so removal needs
                    // LeaveAfter seconds since the last time someone was near.
                    if (PlayerNear(pos) || !LastNear.ContainsKey(zdo.m_uid))
                    {
                        LastNear[zdo.m_uid] = now;
                        continue;
                    }
                    if (now - LastNear[zdo.m_uid] < LeaveAfter)
                        continue;
                    LastNear.Remove(zdo.m_uid);
                    // The server takes ownership before destroying the ZDO.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    Plugin.Log.LogInfo($"{mvp.Mob.Name} left: nobody near for {ActivityInterval:0} min");
                }
                // Only dungeon MvPs keep an out key.
                if (mvp.Dungeon)
                    KeepOutKey(mvp);
            }
        }

        /// Where a dungeon MvP is out, stored as "x z".
        public static bool OutAt(RoMvpDef mvp, out Vector3 at)
        {
            // Parses the out key's "x z" value; the result has y 0 and is false when the key is
            // missing or malformed.
            at = Vector3.zero;
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(OutPrefix + mvp.Key, out var v))
                return false;
            var part = v.Split(' ');
            if (part.Length < 2 || !float.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return false;
            at = new Vector3(x, 0f, z);
            return true;
        }

        /// <summary>
        /// The first word, prefix plus key, is the global key name; the rest is the "x z" value
        /// that OutAt parses.
        /// </summary>
        private static void MarkOut(RoMvpDef mvp, Vector3 at)
            => ZoneSystem.instance.SetGlobalKey(string.Format(CultureInfo.InvariantCulture,
                OutPrefix + "{0} {1:0.#} {2:0.#}", mvp.Key, at.x, at.z));

        /// Keeps the out key in line with whether the MvP or its other form
        /// is alive.
        private static void KeepOutKey(RoMvpDef mvp)
        {
            // Counts both forms, sets the key at the first living one when it is missing, and
            // removes it once none are alive.
            var living = Living(mvp.Mob.Prefab);
            if (mvp.Form != null)
                living.AddRange(Living(mvp.Form.Prefab));
            var has = ZoneSystem.instance.GetGlobalKey(OutPrefix + mvp.Key);
            if (living.Count > 0 && !has)
                MarkOut(mvp, living[0].GetPosition());
            else if (living.Count == 0 && has)
                ZoneSystem.instance.RemoveGlobalKey(OutPrefix + mvp.Key);
        }

        private static bool PlayerNear(Vector3 at)
        {
            // Uses each peer's reference position, plus the server's own local player when one
            // exists.
            foreach (var peer in ZNet.instance.GetPeers())
                if (Utils.DistanceXZ(peer.m_refPos, at) < NearRange)
                    return true;
            return Player.m_localPlayer
                   && Utils.DistanceXZ(Player.m_localPlayer.transform.position, at) < NearRange;
        }
    }
}
