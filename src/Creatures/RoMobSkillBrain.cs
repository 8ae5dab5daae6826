/*
 * Runs scripted skills for authored mobs on the client that owns the mob's network object, and
 * adds Harmony patches that feed it events and apply its effects. Each frame the brain either
 * advances a pending cast or, at most once a second, starts the first skill whose state, cooldown,
 * rate roll and condition all pass. The ApplyDamage patch reports hits, which can trigger
 * damaged-near, long-range and rude-attack skills. A skill that sets NextHit waits for the mob's
 * next landed hit, where the ModifyDamage patch applies the effect and calls NextHitUsed. While
 * Casting is true, the UpdateAI patch holds the AI still.
 */
namespace RagnarokJobs.Creatures;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

/// <summary>Fires an authored mob's skill engine. Owner side only.</summary>
public class RoMobSkillBrain : MonoBehaviour
{
  public Character Character { get; private set; }
  public MonsterAI Ai { get; private set; }
  public ZNetView View { get; private set; }
  public RoMobDef Def { get; private set; }

  /// <summary>PreHit flag key (Bash, Strip Armor, ...) the next landed hit applies; cleared on use.</summary>
  internal string NextHit;
  /// <summary>
  /// The skill whose Use armed NextHit. It stops that skill from re-arming while the mark is
  /// pending, and its cooldown restarts when the hit lands.
  /// </summary>
  private RoMobSkill _nextHitSkill;
  /// <summary>Damage boost until this time.</summary>
  internal float PowerUntil;
  /// <summary>Move-speed boost until this time.</summary>
  internal float FastUntil;

  /// <summary>
  /// Earliest time each skill may fire again; a skill with no entry counts as ready.
  /// </summary>
  private readonly Dictionary<RoMobSkill, float> _readyAt = [];
  /// <summary>
  /// Throttle for the polling pass in Update, which runs at most once per second.
  /// </summary>
  private float _next;
  /// <summary>
  /// Counts hits from attackers the AI cannot path to, and resets to zero after every second such
  /// hit.
  /// </summary>
  private float _rude;
  private RoMobSkill _casting;
  private Character _castTarget;
  private float _castHealth;
  /// <summary>
  /// A value of -1 means nothing is pending; Channel can push it forward without setting _casting.
  /// </summary>
  private float _castEnd = -1f;

  /// <summary>
  /// Kept on the ZDO rather than in a field, so the spawn event fires once per network object even
  /// if ownership moves.
  /// </summary>
  private const string SpawnedKey = "ro_skills_spawned";

  /// <summary>Recent damage: time | amount | distance. For damaged-near skills.</summary>
  private readonly List<(float, float, float)> _taken = [];

  /// <summary>
  /// True during a timed skill cast and also during a bare Channel, which is why callers check
  /// _casting separately.
  /// </summary>
  public bool Casting => _castEnd > Time.time;

  void Awake()
  {
    this.Character = GetComponent<Character>();
    this.Ai = GetComponent<MonsterAI>();
    this.View = GetComponent<ZNetView>();
    this.Def = RoMobs.Of(this);
  }

  private bool Owner => (bool)this.View && this.View.IsValid() && this.View.IsOwner() && (bool)this.Character && !this.Character.IsDead();

  void Update()
  {
    if (this.Def?.Skills == null || !Owner) return;

    if (this._casting != null)
    {
      // Face the cast target.
      Character ct = this._castTarget;
      if (ct && this.Ai) this.Ai.LookAt(ct.transform.position);

      // A cancelable cast breaks once the mob loses 2% of its max health.
      if (this._casting.Cancelable && this.Character.GetHealth() < this._castHealth - this.Character.GetMaxHealth() * 0.02f)
      {
        // Example: with max health 500 and 400 at cast start, the cast breaks below 390. The
        // cooldown set in Begin stays, so the skill is still spent.
        this._casting = null;
        this._castEnd = -1f;
        return;
      }
      if (Time.time >= this._castEnd)
      {
        // _casting is cleared before Fire, so the next frame does not fire the skill again; a
        // Channel started inside Use still holds the mob through Casting.
        RoMobSkill done = this._casting;
        this._casting = null;
        this.Fire(done, ct);
      }
      return;
    }
    // Casting covers a Channel that has no skill attached.
    if (this.Casting || Time.time < this._next) return;
    this._next = Time.time + 1f;

    ZDO zdo = this.View.GetZDO();
    // The first polling pass after spawn only runs the OnSpawn event and skips normal skills for
    // that second.
    if (!zdo.GetBool(SpawnedKey))
    {
      zdo.Set(SpawnedKey, true);
      this.TryEvent(MobCondition.OnSpawn);
      return;
    }

    Character foe = this.Ai ? this.Ai.m_targetCreature : null;
    if (foe && foe.IsDead()) foe = null;
    // There is no target when the foe is dead or missing. Within swing reach the mob is attacking,
    // otherwise it is chasing.
    MobState state = !foe ? MobState.Idle : this.InReach(foe) ? MobState.Attack : MobState.Chase;
    foreach (RoMobSkill s in this.Def.Skills)
    {
      // Event conditions fire only through TryEvent or Damaged, never from polling.
      if (s.Condition == MobCondition.OnSpawn || s.Condition == MobCondition.RudeAttacked || s.Condition == MobCondition.DamagedNear || s.Condition == MobCondition.LongRangeAttacked) continue;
      if (!s.States.Contains(state) || !this.Ready(s)) continue;
      // Rate is a per-pass chance: with 0.25, about one pass in four goes ahead once everything
      // else holds.
      if (UnityEngine.Random.value > s.Rate || !this.Met(s)) continue;
      if (this.NextHit != null && s == this._nextHitSkill) continue; // one in flight at a time
      if (s.Use == null) continue;
      this.Begin(s, foe);
      // Only one skill starts per pass, so the order of Def.Skills acts as priority.
      break;
    }
  }

  /// <summary>Within the weapon's swing reach. Striking distance, not sight: long-range
  /// mobs approach to cast but swing only when they can actually land it.</summary>
  private bool InReach(Character foe)
  {
    ItemDrop.ItemData weapon = (this.Character as Humanoid)?.GetCurrentWeapon();
    float reach = weapon is not null ? weapon.m_shared.m_aiAttackRange : 2.5f;
    // Example: attack range 2 and radius 0.5 give a reach under 3.1 m; with no weapon, a reach of
    // 2.5 gives under 3.6 m.
    return Vector3.Distance(foe.transform.position, transform.position) < reach + this.Character.GetRadius() + 0.6f;
  }

  private bool Ready(RoMobSkill s) => !this._readyAt.TryGetValue(s, out float at) || Time.time >= at;

  private bool Met(RoMobSkill s)
  {
    // The optional When predicate must pass before the condition itself is tested.
    if (s.When != null && !s.When(this)) return false;
    return s.Condition switch
    {
      MobCondition.HpBelow => this.Character.GetHealthPercentage() <= s.Value,
      MobCondition.SlavesAtMost => this.GetComponent<RoMvpBrain>() is { } mvp && mvp && mvp.SlavesAlive() <= s.Value,
      _ => true,
    };
  }

  /// <summary>Fires the first ready skill bound to the given event condition.</summary>
  void TryEvent(MobCondition condition)
  {
    // Events arriving during a cast or channel are dropped, not queued.
    if (this.Def?.Skills == null || this.Casting || this._casting != null) return;
    Character foe = this.Ai ? this.Ai.m_targetCreature : null;
    foreach (RoMobSkill s in this.Def.Skills)
    {
      // Unlike polling, no state, When or pending-NextHit check applies here.
      if (s.Condition != condition || !this.Ready(s)) continue;
      if (UnityEngine.Random.value > s.Rate) continue;
      if (s.Use == null) continue;
      this.Begin(s, foe);
      return;
    }
  }

  private void Begin(RoMobSkill skill, Character target)
  {
    // The cooldown starts at Begin, so a cast that is broken still costs its cooldown.
    this._readyAt[skill] = Time.time + skill.Delay;
    if (!string.IsNullOrEmpty(skill.Emote) && this.Character.m_zanim)
      this.Character.m_zanim.SetTrigger(skill.Emote.StartsWith("ro_") || skill.Emote.StartsWith("attack_") ? skill.Emote : "emote_" + skill.Emote);

    // A zero or negative cast time fires in the same call.
    if (skill.Cast <= 0f)
    {
      this.Fire(skill, target);
      return;
    }
    this._casting = skill;
    this._castTarget = target;
    this._castEnd = Time.time + skill.Cast;
    this._castHealth = this.Character.GetHealth();
    if (this.Ai) this.Ai.StopMoving(); // stand and cast, as in the game
    FxBuilder.Spawn(RoMobSkillFx.Cast, transform.position + Vector3.up * 0.05f, default);
  }

  private void Fire(RoMobSkill skill, Character target)
  {
    string range = target ? $" at {target.m_name} {Vector3.Distance(target.transform.position, transform.position):0} m" : "";
    Plugin.Log.LogInfo($"{this.Def!.Name} uses {skill.Name}{range}");
    string before = this.NextHit;
    // NextHit is compared before and after Use, and only a skill that changes it is recorded as
    // the one waiting to land.
    skill.Use!(this, target);
    if (this.NextHit != null && this.NextHit != before) this._nextHitSkill = skill;
  }

  /// <summary>The next-hit skill landed; its cooldown starts now, not at cast.</summary>
  internal void NextHitUsed()
  {
    if (this.NextHit == null) return;
    // This resets the cooldown to the moment of landing, overriding the time written in Begin.
    if (this._nextHitSkill != null) this._readyAt[this._nextHitSkill] = Time.time + this._nextHitSkill.Delay;
    this.NextHit = null;
    this._nextHitSkill = null;
  }

  /// <summary>Stand and channel for the given number of seconds.</summary>
  public void Channel(float seconds)
  {
    // Max keeps a longer pending cast end; a short channel never shortens it.
    this._castEnd = Mathf.Max(this._castEnd, Time.time + seconds);
    if (this.Ai) this.Ai.StopMoving();
  }

  /// <summary>Called on every hit taken: feeds damaged-near, long-range and rude-attack events.</summary>
  internal void Hurt(Character attacker, float damage, bool ranged = false)
  {
    // Mobs with the RO AI remember who attacked them.
    if (attacker  && this.Owner && this.Def != null && this.Def.RoAi)
      this.GetComponent<RoAiBrain>()?.Attacked(attacker);
    // Hits with zero damage still feed the long-range and rude checks.
    if (!attacker || !this.Owner || this.Def?.Skills == null) return;
    if (damage > 0f) this.Damaged(attacker, damage);
    // Example: for radius 1, a ranged hit counts only from beyond 5 m.
    if (ranged && Vector3.Distance(attacker.transform.position, transform.position) > 4f + this.Character.GetRadius()) this.TryEvent(MobCondition.LongRangeAttacked);
    // Hits from an attacker with a path return here without resetting the rude counter.
    if (!this.Ai || this.Ai.HavePath(attacker.transform.position)) return;
    // Example: the first pathless hit makes 1 and returns; the second makes 2, resets and fires
    // the event.
    if (++this._rude < 2f) return;
    this._rude = 0f;
    // Hit twice by an attacker it has no path to.
    this.TryEvent(MobCondition.RudeAttacked);
  }

  private void Damaged(Character attacker, float damage)
  {
    float now = Time.time;
    this._taken.Add((now, damage, Vector3.Distance(attacker.transform.position, transform.position)));
    float keep = 0f;
    foreach (RoMobSkill s in this.Def!.Skills)
      if (s.Condition == MobCondition.DamagedNear) keep = Mathf.Max(keep, s.Window);
    // Entries are kept for the longest Window among DamagedNear skills. With none, only hits from
    // this same instant survive.
    this._taken.RemoveAll(t => now - t.Item1 > keep);
    if (this.Casting || this._casting != null) return;
    foreach (RoMobSkill s in this.Def.Skills)
    {
      if (s.Condition != MobCondition.DamagedNear || !this.Ready(s) || s.Use == null) continue;
      float dmg = 0f;
      foreach ((float t, float d, float distance) in this._taken)
        if (now - t <= s.Window && distance <= s.Range) dmg += d;
      if (dmg < s.Value || UnityEngine.Random.value > s.Rate) continue;
      this._taken.Clear(); // the combo spends what was taken
      // The cast aims at the AI's current target when there is an AI; otherwise it aims at the
      // attacker.
      this.Begin(s, this.Ai ? this.Ai.m_targetCreature : attacker);
      return;
    }
  }

  /// <summary>
  /// Coroutines started here run on this component and stop with it.
  /// </summary>
  internal void Run(IEnumerator routine) => this.StartCoroutine(routine);
}

/// <summary>Mobs with an attack burst swing several times, then rest.</summary>
[HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class RoMobAttackBurstPatch
{
  /// <summary>Attacks counted per humanoid.</summary>
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Humanoid, int[]> Count = new();

  /// <summary>
  /// Only successful starts by non-players count. Example: with AttackBurst 3 the counter goes 1,
  /// 2, 0, giving gap, gap, then the rest interval after the third swing. The one-element array
  /// lets the count change in place inside the weak table.
  /// </summary>
  private static void Postfix(Humanoid __instance, bool __result)
  {
    if (!__result || __instance.IsPlayer()) return;
    RoMobDef def = RoMobs.Of(__instance);
    if (def == null || def.AttackBurst <= 0) return;
    MonsterAI ai = __instance.GetComponent<MonsterAI>();
    if (!ai) return;
    int[] n = Count.GetValue(__instance, _ => new int[1]);
    n[0] = (n[0] + 1) % def.AttackBurst;
    ai.m_minAttackInterval = n[0] == 0 ? def.AttackRest : def.AttackGap;
  }
}

[HarmonyLib.HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
public static class RoMobCastPatch
{
  /// <summary>
  /// While casting, vanilla UpdateAI is skipped entirely and reported as handled, so the mob
  /// neither moves nor attacks.
  /// </summary>
  private static bool Prefix(MonsterAI __instance, ref bool __result)
  {
    RoMobSkillBrain brain = __instance.GetComponent<RoMobSkillBrain>();
    if (!brain || !brain.Casting) return true;
    __instance.StopMoving();
    __result = true;
    return false;
  }
}

/// <summary>Authored mobs drop targets that are not their enemies.</summary>
[HarmonyLib.HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
public static class RoMobNoAllyTargetPatch
{
  /// <summary>
  /// Shared by all mobs, so the same creature target is logged again only after another target was
  /// logged.
  /// </summary>
  private static Character _lastLogged;

  private static void Prefix(MonsterAI __instance)
  {
    Character target = __instance.m_targetCreature;
    Character self = __instance.m_character;
    if (!target || !self || RoMobs.Of(self) == null) return;
    // Creature targets are logged only for MVPs; player targets are never logged.
    if (BaseAI.IsEnemy(self, target)) // legit target
    {
      if (!target.IsPlayer() && target != _lastLogged && RoMvps.Of(self) != null)
      {
        _lastLogged = target;
        Plugin.Log.LogInfo(
          $"{self.m_name} ({self.GetFaction()}) targets creature {target.m_name} ({target.GetFaction()}, " +
          $"tamed {target.IsTamed()})");
      }
      return;
    }
    Plugin.Log.LogInfo(
      $"{self.m_name} ({self.GetFaction()}, group '{self.GetGroup()}', tamed {self.IsTamed()}, aggravated " +
      $"{__instance.IsAggravated()}) dropped ally target {target.m_name} ({target.GetFaction()}, group " +
      $"'{target.GetGroup()}', tamed {target.IsTamed()})");
    // Clearing the target before UpdateAI runs makes the AI pick again this tick.
    __instance.m_targetCreature = null;
  }
}

/// <summary>Every hit a mob takes is reported to its skill brain.</summary>
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class RoMobRudePatch
{
  private static void Postfix(Character __instance, HitData hit)
  {
    RoMobSkillBrain brain = __instance.GetComponent<RoMobSkillBrain>();
    // The attacker may be missing; Hurt returns early in that case, after the RO AI step.
    if (brain && hit != null) brain.Hurt(hit.GetAttacker(), hit.GetTotalDamage(), hit.m_ranged);
  }
}

/// <summary>Applies the damage boost and the pending next-hit effect to a mob's landed hit.</summary>
[HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
public static class RoMobHitPatch
{
  private static void Postfix(Attack __instance, HitData hitData)
  {
    RoMobSkillBrain brain = __instance.m_character ? __instance.m_character.GetComponent<RoMobSkillBrain>() : null;
    if (!brain || hitData == null) return;
    // The boost stacks multiplicatively with any NextHit modifier below.
    if (Time.time < brain.PowerUntil) hitData.m_damage.Modify(RoNpcSkills.MaximizePowerBonus); // Magic Burst
    // Unknown keys apply nothing, yet the mark is still consumed.
    switch (brain.NextHit)
    {
      case "water": // Water Ball: double damage plus frost
        hitData.m_damage.Modify(2f);
        hitData.m_damage.m_frost += 15f;
        FxBuilder.Spawn(RoMobSkillFx.Splash, hitData.m_point, default);
        break;
      case "fire": // Hell Gate: an explosion on the mark
        hitData.m_damage.Modify(RoNpcSkills.FireAttackBonus);
        hitData.m_damage.m_fire += RoNpcSkills.FireAttackFire;
        FxBuilder.Spawn(BoltVisuals.Fire, hitData.m_point, default);
        break;
      case "guided": // Gospel: cannot be blocked or dodged
        hitData.m_blockable = false;
        hitData.m_dodgeable = false;
        break;
      case "Mammonite": // double damage
        hitData.m_damage.Modify(RoNpcSkills.MammoniteBonus);
        FxBuilder.Spawn(MerchantVisuals.MammoniteHit, hitData.m_point, default);
        break;
      case "holy": // Holy Cross
        hitData.m_damage.Modify(RoNpcSkills.HolyAttackBonus);
        hitData.m_damage.m_spirit += RoNpcSkills.HolyAttackSpirit;
        FxBuilder.Spawn(AcolyteVisuals.HolyHit, hitData.m_point, default);
        break;
      case "Bash":
      case "PoisonAttack":
      case "UndeadAttack":
      case "ComboAttack":
        RoNpcSkills.OsirisHit(brain.NextHit, hitData);
        break;
      case "breakarmor": // 15% chance to break a worn piece
        if (UnityEngine.Random.value < RoNpcSkills.BreakArmorChance) hitData.m_statusEffectHash = RoNpcSkills.ArmorBreakHash;
        break;
    }
    // Called after every landed hit; it does nothing when no mark is pending.
    brain.NextHitUsed();
  }
}

/// <summary>Mobs move 50% faster while the boost lasts.</summary>
[HarmonyLib.HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
public static class RoMobFastPatch
{
  private static void Postfix(SEMan __instance, ref float speed)
  {
    Character c = __instance.m_character;
    // The ?? 0f makes mobs without a brain compare against zero, so they are never boosted.
    if (c && c is not Player && UnityEngine.Time.time < (c.GetComponent<RoMobSkillBrain>()?.FastUntil ?? 0f))
      speed *= RoNpcSkills.AgilityUpSpeed;
  }
}

/// <summary>Armor break: one random worn piece drops to zero durability.</summary>
public class SE_RoArmorBreak : StatusEffect
{
  public override void Setup(Character character)
  {
    base.Setup(character);
    // Only the owning player's client applies the break.
    if (character is not Player player || !player.m_nview.IsOwner()) return;
    // Only pieces that use durability and still have some left are candidates.
    ItemDrop.ItemData[] worn = new[] { player.m_chestItem, player.m_legItem, player.m_helmetItem, player.m_shoulderItem }
        .Where(i => i is not null && i.m_shared.m_useDurability && i.m_durability > 0f).ToArray();
    if (worn.Length == 0) return;
    ItemDrop.ItemData piece = worn[UnityEngine.Random.Range(0, worn.Length)];
    piece.m_durability = 0f;
    player.Message(MessageHud.MessageType.Center, "Your " + Localization.instance.Localize(piece.m_shared.m_name) + " broke!");
  }
}
