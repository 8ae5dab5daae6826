using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Dev
{
    // A hammer-buildable copy of the vanilla training dummy (the T.W.I.G.), recognized as a
    // DPS dummy by its prefab name.
    public static class DpsDummyPiece
    {
        /// <summary>
        /// The prefab name is also how a placed piece is recognized later, both by Is and by
        /// TrainingDummy.IsDpsDummy through DpsKey. Renaming it would stop already built dummies
        /// from being treated as DPS dummies.
        /// </summary>
        public const string PrefabName = "RO_DpsDummy";

        public static void Register()
        {
            // Registration waits until vanilla prefabs are loaded, because the piece is cloned
            // from the vanilla dummy and copies its icon and costs.
            VanillaPrefabs.WhenReady(AddPiece);
        }

        // The vanilla dummy: the first scene prefab whose Character is a vanilla dummy,
        // otherwise the "TrainingDummy" prefab.
        private static GameObject Twig() =>
            ZNetScene.instance?.m_prefabs.FirstOrDefault(p =>
                p && p.GetComponent<Character>() is Character character &&
                TrainingDummy.IsVanillaDummy(character))
            ?? PrefabManager.Instance.GetPrefab("TrainingDummy");

        private static void AddPiece()
        {
            // Guards against adding the piece twice when the ready callback fires again.
            if (VanillaPrefabs.Existing(PrefabName)) return;
            var vanilla = Twig();
            var twigPiece = vanilla ? vanilla.GetComponent<Piece>() : null;
            // Without the vanilla dummy's Piece there is no icon or recipe to copy, so the piece
            // is skipped and only a warning is logged.
            if (!twigPiece)
            {
                Plugin.Log.LogWarning("T.W.I.G. piece not found: no DPS Dummy");
                return;
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, vanilla);
            var cfg = new PieceConfig
            {
                Name = "DPS Dummy",
                Description =
                    "A T.W.I.G. that keeps count: Total Dmg, DPS and Last Hit show beside it " +
                    "for everyone nearby.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Icon = twigPiece.m_icon,
                Requirements = twigPiece.m_resources
                    .Where(r => r.m_resItem)
                    .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount,
                        recover: true))
                    .ToArray(),
            };
            // Requirements drop entries with no item, so a vanilla recipe slot left empty cannot
            // produce a broken requirement.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, cfg));
        }

        /// <summary>
        /// Matches on prefab name, so clone suffixes in the instance name do not matter.
        /// </summary>
        public static bool Is(Piece piece) =>
            piece && Utils.GetPrefabName(piece.gameObject) == PrefabName;
    }

    // Training-dummy helpers: recognizing dummies (vanilla or ZDO-flagged), flight queries,
    // and stripping any dummy of its self-damaging parts.
    public static class TrainingDummy
    {
        // ZDO flags marking a dummy, a mortal one, a DPS tracker and a flying one.
        public const string ZdoKey = "RO_Dummy";
        public const string MortalKey = "RO_DummyMortal";
        public const string DpsKey = "RO_DpsDummy";
        public const string FlyKey = "RO_DummyFly";

        public const string VanillaDummyName = "$piece_trainingdummy";
        private const string OldVanillaDummyName = "$enemy_trainingdummy";

        /// <summary>
        /// True either from the ZDO flag or from the prefab name, so a dummy spawned without the
        /// flag still counts if it was built from this prefab.
        /// </summary>
        public static bool IsDpsDummy(Character character)
        {
            var zdo = character && character.m_nview ? character.m_nview.GetZDO() : null;
            return (zdo != null && zdo.GetBool(DpsKey)) ||
                   (character && Utils.GetPrefabName(character.gameObject) == DpsKey);
        }

        // Can this dummy get airborne? Dynamically flying characters already are; otherwise the
        // AI must opt in to random flight (m_randomFly). Everything else stays grounded.
        public static bool CanFly(Character character)
        {
            // Null character is not handled here; callers must pass a live one.
            if (character.m_flying) return true;
            var ai = character.GetComponent<BaseAI>();
            return ai != null && ai.m_randomFly;
        }

        // Altitude for a flying dummy: the middle of the AI's fly band, clamped to 2.5..8 m.
        public static float HoverHeight(Character character)
        {
            var ai = character.GetComponent<BaseAI>();
            // With no AI the dummy hovers at a default of 4 m. With AI, a band of 10 to 20 m gives
            // 15, clamped to 8.
            if (!ai) return 4f;
            return Mathf.Clamp((ai.m_flyAltitudeMin + ai.m_flyAltitudeMax) * 0.5f, 2.5f, 8f);
        }

        public static bool IsVanillaDummy(Character character) =>
            character.m_name == VanillaDummyName || character.m_name == OldVanillaDummyName;

        /// <summary>
        /// Vanilla dummies match by name, with both the current and the older localization key
        /// accepted; all others need the ZDO flag.
        /// </summary>
        public static bool IsDummy(Character character)
        {
            if (!character) return false;
            if (IsVanillaDummy(character)) return true;
            var zdo = character.m_nview ? character.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(ZdoKey);
        }

        public static bool IsMortal(Character character) =>
            character && character.m_nview &&
            (character.m_nview.GetZDO()?.GetBool(MortalKey) ?? false);

        // For spawning paths that know the dummy is new: flag (and mortality) first, then
        // configure, so hooks observing Awake see the final state.
        public static void MarkAndConfigure(Character character, bool mortal = false)
        {
            // Assumes the character already has a net view and ZDO; a null here throws.
            var zdo = character.m_nview.GetZDO();
            zdo.Set(ZdoKey, true);
            if (mortal) zdo.Set(MortalKey, true);
            Configure(character);
        }

        public static void ConfigureAll()
        {
            foreach (var character in Character.GetAllCharacters())
                if (IsDummy(character)) Configure(character);
        }

        public static void Configure(Character character)
        {
            // Training-dummy faction; immortal dummies lose their damage modifiers; never a boss.
            character.m_faction = Character.Faction.TrainingDummy;
            // Mortal dummies keep their modifiers, so resistances still apply to them.
            if (!IsMortal(character))
                character.m_damageModifiers = new HitData.DamageModifiers();
            character.m_boss = false;
            // Dummies flagged as flying in their ZDO fly.
            if (character.m_nview.GetZDO().GetBool(FlyKey)) character.m_flying = true;
            // Strip every self-damaging gimmick (burn pools, spawners, explosions, traps, fuses).
            foreach (var aoe in character.GetComponentsInChildren<Aoe>(true))
                Object.Destroy(aoe);
            foreach (var spawner in character.GetComponentsInChildren<SpawnAbility>(true))
                Object.Destroy(spawner);
            foreach (var area in character.GetComponentsInChildren<EffectArea>(true))
                Object.Destroy(area);
            foreach (var trap in character.GetComponentsInChildren<Trap>(true))
                Object.Destroy(trap);
            foreach (var trigger in character.GetComponentsInChildren<TriggerSpawner>(true))
                Object.Destroy(trigger);
            foreach (var fuse in character.GetComponentsInChildren<CharacterTimedDestruction>(true))
                Object.Destroy(fuse);
            // The component checks keep Configure repeatable, as ConfigureAll may run it on
            // dummies already configured.
            if (!character.GetComponent<DummyStats>())
                character.gameObject.AddComponent<DummyStats>();
            // DPS dummies also get the board that shows their stats.
            if (IsDpsDummy(character) &&
                !character.GetComponent<RagnarokJobs.Ui.DummyBoard>())
                character.gameObject.AddComponent<RagnarokJobs.Ui.DummyBoard>();
        }
    }

    // Per-dummy hit stats kept in the dummy's ZDO, so every player can read them.
    // The window restarts on the first hit after WindowResetSeconds of silence.
    public class DummyStats : MonoBehaviour
    {
        /// <summary>
        /// A gap longer than 5000 ms between hits starts a fresh window.
        /// </summary>
        public const float WindowResetSeconds = 5f;
        public const string KeyTotal = "RO_DpsTotal";
        public const string KeyHits = "RO_DpsHits";
        public const string KeyStart = "RO_DpsStart";
        public const string KeyLast = "RO_DpsLast";
        public const string KeyLastHit = "RO_DpsLastHit";
        public const string KeyMaxHit = "RO_DpsMaxHit";

        private ZNetView _nview;
        private bool _dps;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _dps = TrainingDummy.IsDpsDummy(GetComponent<Character>());
        }

        public static long NowMs()
        {
            var network = ZNet.instance;
            return network ? (long)(network.GetTimeSeconds() * 1000.0) : 0L;
        }

        public void ResetWindow()
        {
            var zdo = _nview ? _nview.GetZDO() : null;
            if (zdo == null) return;
            // Writing the counters needs ownership of the ZDO, so it is claimed first.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            zdo.Set(KeyHits, 0);
            zdo.Set(KeyTotal, 0f);
        }

        // killed: this hit felled the dummy.
        public void Record(HitData hit, float damage, bool killed = false)
        {
            var zdo = _nview ? _nview.GetZDO() : null;
            if (zdo == null) return;
            long now = NowMs();
            int hits = zdo.GetInt(KeyHits);
            float total = zdo.GetFloat(KeyTotal);
            float maxHit = zdo.GetFloat(KeyMaxHit);
            long startMs = zdo.GetLong(KeyStart);
            // A zero hit count also restarts the window, which is what ResetWindow relies on.
            // Example: last hit at 10000 ms and now 15001 ms gives 5001 > 5000, so the window
            // restarts.
            if (hits == 0 || now - zdo.GetLong(KeyLast) > WindowResetSeconds * 1000)
            {
                startMs = now;
                total = 0f;
                hits = 0;
                maxHit = 0f;
            }
            total += damage;
            hits++;
            maxHit = Mathf.Max(maxHit, damage);
            zdo.Set(KeyStart, startMs);
            zdo.Set(KeyLast, now);
            zdo.Set(KeyTotal, total);
            zdo.Set(KeyHits, hits);
            zdo.Set(KeyLastHit, damage);
            zdo.Set(KeyMaxHit, maxHit);
            // Elapsed time is measured from the first hit. A single hit gives 0 s, so DPS reads 0
            // rather than dividing by nearly zero. Example: 300 damage over 4000 ms gives 75 DPS.
            float seconds = (now - startMs) / 1000f;
            float dps = seconds > 0.01f ? total / seconds : 0f;
            var types = hit.m_damage;
            string breakdown =
                $"[sl {types.m_slash:0.#} pi {types.m_pierce:0.#} bl {types.m_blunt:0.#} " +
                $"fi {types.m_fire:0.#} fr {types.m_frost:0.#} li {types.m_lightning:0.#} " +
                $"po {types.m_poison:0.#} sp {types.m_spirit:0.#}]";
            string line = $"Dummy hit {damage:0.#}  {breakdown}  " +
                          $"DPS {dps:0.#} ({hits} hits / {seconds:0.0}s)";
            // Stats are still written above; only the chat message and log are skipped.
            if (_dps || TrainingDummy.IsDpsDummy(GetComponent<Character>())) return; // tracker dummies stay quiet; the DummyBoard panel reports
            if (killed)
                line = $"Dummy KILLED in {seconds:0.0}s ({hits} hits, {total:0} damage, " +
                       $"DPS {dps:0.#})";
            // The message goes to the attacker if that is a player, otherwise to the local player.
            var tell = hit.GetAttacker() as Player ?? Player.m_localPlayer;
            tell?.Message(MessageHud.MessageType.TopLeft, line);
            Plugin.Log.LogInfo(line);
        }
    }
}
