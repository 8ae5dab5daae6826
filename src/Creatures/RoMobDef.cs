using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Creatures {
  /// One RO monster turned into a Valheim creature at startup. It borrows the template's vanilla visual,
  /// AI and loot.
  public sealed class RoMobDef {
    public string Prefab;             /// RO_Mob_…
    public string Name;               /// the monster's name in the game
    public string Sound;               /// RO folder, for its voice
    public string[] Models;
    /// <summary>
    /// It is also the source of the death animation and material when no skin is given.
    /// </summary>
    public string Template = "Boar";  /// the vanilla prefab whose visual, AI and loot it borrows
    public float Health, WalkSpeed, Speed, RunSpeed, Radius, Height;
    public float Scale = 1f;
    public bool Passive;               /// attacks only when attacked
    public string AttackName;          /// the Swing slot's animation (the vanilla animator's)
    public HitData.DamageTypes Damage; /// the attack's damage when it has no move catalogue
    public (string effect, string item, HitData.DamageTypes damage)[] Attacks; /// the move catalogue
    public (string name, float chance, int min, int max)[] Drops; /// prefab, chance, stack min, stack max
    public bool KeepTemplateDrops;     /// false (default) also clears the template's own drops
    public string DropsFrom;           /// name of a vanilla prefab whose drop list is copied
    public float AttackForce = 15f, AttackInterval = 1f;
    public float AttackReach;          /// how close the monster must be to start an attack
    public float AttackArc;            /// the angle it must be facing
    public HashSet<string> AttackTriggers; /// the animator params the move plays on
    public bool OwnAttackInterval;     /// the interval waits for the move's own duration (false = the value above)
    public float FlyAltitude;          /// how high it cruises (0 = it walks)
    public float AttackGap;            /// the settle between two strikes
    public int AttackBurst;            /// consecutive strikes before the rest
    public float AttackRest;           /// the rest after a burst
    public float MatkPercent;          /// its Matk as a share of its strongest attack's damage
    /// RO stats: the defence, magical resistance, ranged resistance.
    public bool RoDefence;
    public float MagicResist;
    public float RangedResist;
    public bool Grounded;
    public bool RoAi;                  /// RO's behaviour: vision, pursuit, wandering
    public float RoAiSight = 30f;
    public GameObject Built { get; internal set; } /// the finished mob
    public bool HoldGround;            /// it chases but never takes a step (anchored monsters)
    public System.Nullable<Character.Faction> Faction;

    public bool Boss;
    public Type Visual;                /// component added to the prefab for its view
    public Type Death;                 /// component added to the clone of the death animation

    /// <summary>
    /// It must stay in step with the name the death clone is registered under.
    /// </summary>
    public string DeathName { get { return Prefab + "_death"; } } /// derived from the prefab's name
    public string Skin;                /// decal of a humanoid mob (Humanoids/<Skin>.png)
    public bool TemplateBody;          /// keeps the template's body instead of the player's
    /// <summary>
    /// A hex colour string, such as "FF2020".
    /// </summary>
    public string SkinGlow;            /// hex colour of the mob's eyes
    public Type BodyExtra;             /// component added to a humanoid's body by its prefab
    public bool Female;                /// shaped in the female player's body
    public string[] Wear;              /// equipment meshes put on with CapeDeerHide's material
    public string[] Equip;

    public float DeathLifetime;
    public Material TemplateMaterial { get; internal set; }
    public string SpawnLike;           /// preset whose spawn settings to copy
    public Heightmap.Biome Biome;      /// biome where it spawns
    public Func<ConfigEntry<float>> Density; /// config entry for its spawn density
    public float Matk {
      // For example, a strongest hit of 80 with MatkPercent 0.5 gives Matk 40.
      get { return StrongestHit * MatkPercent; }
    }
    float StrongestHit {
      // With a move catalogue, Damage is ignored; an empty catalogue makes Max throw.
      get { return Attacks == null ? Damage.GetTotalDamage() : Attacks.Max(a => a.Item3.GetTotalDamage()); }
    }
    public RoMobSkill[] Skills;
    public RoAiMode RoAiMode = RoAiMode.Boss;

    public float Spacing = 35f;        /// minimum distance between mobs of this kind
  }
}
