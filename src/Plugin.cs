/*
 * Sets up the mod once when BepInEx loads it, and tears it down when the plugin object is
 * destroyed. Awake binds the config, registers console commands, then items, visuals, creatures,
 * dungeons and music, and attaches per-frame components to the plugin's own GameObject. Spawn and
 * stack-size hooks wait on VanillaPrefabs.WhenReady. Harmony patches go in last, one patch class
 * at a time. OnDestroy removes the patches first, then destroys the windows and huds and detaches
 * the spawn hooks and music.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using RagnarokJobs.Commands;
using RagnarokJobs.Creatures;
using RagnarokJobs.Dev;
using RagnarokJobs.Dungeons;
using RagnarokJobs.Integration;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using RagnarokJobs.Music;
using RagnarokJobs.Patches;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs
{
    /// <summary>
    /// BepInEx loads both SeneaL plugins first and refuses to load this one without them; Jotunn's
    /// NetworkCompatibility requires every peer to run the mod, with versions compared down to the
    /// minor number.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(SeneaLApiGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(SeneaLUiGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so UnpatchSelf in OnDestroy removes only patches made
        /// under this id.
        /// </summary>
        public const string ModGuid = "ragnarokjobs.valheim";
        public const string ModName = "Ragnarok RPG";
        public const string ModVersion = "0.12.2";

        public const string SeneaLApiGuid = "seneaL.valheim.api";
        public const string SeneaLUiGuid = "seneaL.valheim.ui";

        /// <summary>
        /// Null until Awake assigns it, so nothing here may log before that.
        /// </summary>
        internal static ManualLogSource Log;

        private readonly Harmony _harmony = new Harmony(ModGuid);

        private void Awake()
        {
            // Assigned first because PatchAll and the closing log lines write through it.
            Log = Logger;

            // SkillInput polls the key bindings in ModConfig every frame, so they must be bound
            // before that component is added below.
            ModConfig.Bind(Config);

            CommandRegistry.Add(new DevCommandsCommand());
            CommandRegistry.Add(new DumpAttacksCommand());

            // Each entry in Sets gets its own armor command.
            foreach (var set in ArmorCommand.Sets) CommandRegistry.Add(new ArmorCommand(set));
            // Walked by index so the weapon command for a set gets that set's Item1 and its
            // position; for example, set 0 gives WeaponCommand(Sets[0].Item1, 0).
            for (var set = 0; set < ArmorCommand.Sets.Length; set++)
                CommandRegistry.Add(new WeaponCommand(ArmorCommand.Sets[set].Item1, set));
            CommandRegistry.Add(new FullsetCommand());
            CommandRegistry.Add(new DungeonMapCommand());
            CommandRegistry.Add(new DungeonTopUpCommand());
            CommandRegistry.Add(new EmptyCommand());
            CommandRegistry.Add(new PackDebugCommand());
            CommandRegistry.Add(new ClearBuffsCommand());
            CommandRegistry.Add(new ClearBuffCommand());
            CommandRegistry.Add(new ClearDropsCommand());
            CommandRegistry.Add(new FeastCommand());
            CommandRegistry.Add(new DumpCreaturesCommand());
            CommandRegistry.Add(new DumpPrefabsCommand());
            CommandRegistry.Add(new DumpBodyCommand());
            CommandRegistry.Add(new JobStatusCommand());
            CommandRegistry.Add(new SetJobCommand());
            CommandRegistry.Add(new SpawnAltarCommand());
            CommandRegistry.Add(new DefeatBossCommand());
            CommandRegistry.Add(new AddJobExpCommand());
            CommandRegistry.Add(new SetJobLevelCommand());
            CommandRegistry.Add(new DummyCommand());
            CommandRegistry.Add(new DummyLiveCommand());
            CommandRegistry.Add(new DpsDummyCommand());
            CommandRegistry.Add(new DummyRefreshCommand());
            CommandRegistry.Add(new DummySpawnCommand());
            CommandRegistry.Add(new DungeonSpawnCommand());
            CommandRegistry.Add(new DungeonMvpCommand());
            CommandRegistry.Add(new DungeonOutCommand());
            CommandRegistry.Add(new JobBonusCommand());
            CommandRegistry.Add(new DungeonClearCommand());
            CommandRegistry.Add(new DungeonRefillCommand());
            CommandRegistry.Add(new HealCommand());
            CommandRegistry.Add(new SkillsListCommand());
            CommandRegistry.Add(new LearnCommand());
            CommandRegistry.Add(new ResetSkillsCommand());
            CommandRegistry.Add(new ResetProgressionCommand());
            CommandRegistry.Add(new ForgeCommand());
            CommandRegistry.Add(new CastCommand());
            CommandRegistry.Add(new NoCooldownCommand());
            CommandRegistry.Add(new BuffCommand());
            CommandRegistry.Add(new MaxStatCommand(false));
            CommandRegistry.Add(new MaxStatCommand(true));
            CommandRegistry.Add(new RepairCommand());
            CommandRegistry.Add(new TwinKnivesCommand());
            CommandRegistry.Add(new CrowCommand());
            CommandRegistry.Add(new TrapsCommand());
            CommandRegistry.Add(new ArrowsCommand());
            CommandRegistry.Add(new LuresCommand());
            CommandRegistry.Add(new TestJobCommand());
            CommandRegistry.Add(new WeaponsCommand());
            // Runs after every Add so the console sees the full command list.
            CommandRegistry.RefreshConsole();

            Staffs.Register();
            JobWeapons.Register();
            TwinKnives.Register();
            HunterItems.Register();
            TamingLures.Register();
            Raincoat.Register();
            EddgaItems.Register();
            DungeonCoins.Register();
            RoMeads.Register();
            RoPotions.Register();
            DrakeItems.Register();
            // Several registrations share a line here and below; each line is still a separate
            // call, run in order.
            GarmItems.Register(); NineTailItems.Register(); OrcLordItems.Register();
            GoldenThiefBugItems.Register(); IfritItems.Register(); RandgrisItems.Register();
            MvpTrophies.Register();
            SatanMorrocItems.Register(); MoonlightFlowerItems.Register(); DarkLordItems.Register();
            DraculaItems.Register(); OsirisItems.Register(); BeelzebubItems.Register();
            NidhoggrItems.Register(); StormyKnightItems.Register();
            DeadBranches.Register();
            JobAltar.Register();
            DpsDummyPiece.Register();
            JobShrines.Register();
            SpellVisuals.Register();
            BoltVisuals.Register();
            NapalmBeat.Register();
            ThiefVisuals.Register();
            Stun.Register();
            SwordmanVisuals.Register();
            ProvokeVisuals.Register();
            LevelUpVisuals.Register();
            ArcherVisuals.Register();
            SecondJobVisuals.Register();
            ThunderstormVisuals.Register();
            WizardVisuals.Register();
            KnightVisuals.Register();
            AssassinVisuals.Register();
            HunterVisuals.Register();
            AcolyteVisuals.Register();
            PriestVisuals.Register();
            MerchantVisuals.Register();
            BlacksmithVisuals.Register();
            PackModels.Create();
            AcolyteBuffs.Register();
            BuffRings.AttachAll();
            CrowView.AttachAll();
            TamingLures.AttachAll();
            RoNpcSkills.Register();
            RoMobSkillFx.Register();
            RoOrcFx.Register();
            IfritFx.Register();
            MorrocFx.Register();
            RoMobs.Register();
            RoMvps.Register();
            RoDungeons.Register();
            // Components added to the plugin's GameObject get Unity's per-frame calls only while
            // that object exists, and OnDestroy does not remove them itself.
            gameObject.AddComponent<RoMvpTicker>();
            ModMusic.Create();
            MemoMarks.Create();
            BuffIcons.Register();
            gameObject.AddComponent<SkillInput>();
            gameObject.AddComponent<JobShrineRepair>();
            SeneaLBridge.Register();
            SkillShout.RegisterRpc();

            // WhenReady defers the call until vanilla prefabs can be looked up, while
            // TrainingDummy.ConfigureAll between these lines runs at once.
            VanillaPrefabs.WhenReady(RoMobSpawns.AttachAll);
            TrainingDummy.ConfigureAll();
            VanillaPrefabs.WhenReady(SkeletonSpawns.AttachAll);
            VanillaPrefabs.WhenReady(WraithSpawns.AttachAll);
            VanillaPrefabs.WhenReady(StackSize.Attach);
            Assassin.RegisterRpc();
            TamingLures.RegisterRpc();
            RoMvps.RegisterRpc();
            // Patches go in after all registrations, so a failed patch is logged but does not stop
            // anything registered above.
            PatchAll();
            // Adds the settings entry to the start menu through its current FejdStartup instance.
            SettingsMenuButton.Attach(FejdStartup.instance);

            Log.LogInfo(ModName + " " + ModVersion + " loaded");
        }

        // Discover every [HarmonyPatch] in the mod assembly and patch one by
        // one; one target whose shape has drifted no longer takes the whole
        // mod down with it.
        private void PatchAll()
        {
            // Counts the classes that failed, for the summary line at the end.
            var failed = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // With inherit false, only types carrying HarmonyPatch directly are processed;
                // types that only inherit it are skipped.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                // One processor per class, so an exception drops just that class's patches and the
                // loop goes on to the next type.
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    failed++;
                    // GetBaseException returns the innermost exception, so the log shows the
                    // underlying cause rather than a wrapper's message.
                    Log.LogError("Patch " + type.Name + " failed, skipped: " + e.GetBaseException().Message);
                }
            }
            // One summary error after the loop, so a partial failure is easy to spot in the log.
            if (failed > 0) Log.LogError(failed + " patch(es) failed: see above");
        }

        private void OnDestroy()
        {
            // Patches come off first, so no patched game method calls into the windows and state
            // torn down below.
            _harmony.UnpatchSelf();
            // Sets HandSlotDrag's static Disabled flag to true.
            HandSlotDrag.Disabled = true;
            SkillWindow.Destroy();
            JobAltarWindow.Destroy();
            WarpPortalWindow.Destroy();
            AppraisalWindow.Destroy();
            ForgingWindow.Destroy();
            AdventurersPack.Destroy();
            FallenWindow.Destroy();
            SettingsWindow.Destroy();
            SettingsMenuButton.Destroy();
            AutoCookWindow.Destroy();
            LootFilterWindow.Destroy();
            BuildMaterialsWindow.Destroy();
            RoDungeonMvpTrack.Destroy();
            LootMarks.Destroy();
            // Passes the local player as it is now, which may already be null while the game shuts
            // down.
            Fallen.Clear(Player.m_localPlayer);
            MemoMarks.Destroy();
            BuffRings.Destroy();
            CrowView.Destroy();
            LockOn.Destroy();
            StatusWindow.Destroy();
            SkillBarHud.Destroy();
            RoDamageNumbers.Destroy();
            DummyBoard.DestroyAll();
            StackSize.Detach();
            SeneaLBridge.Unregister();
            RoMobSpawns.Detach();
            SkeletonSpawns.Detach();
            WraithSpawns.Detach();
            ModMusic.Destroy();
            // Mirrors the load message from Awake.
            Log.LogInfo(ModName + " " + ModVersion + " unloaded");
        }
    }

}
