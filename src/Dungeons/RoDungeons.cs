using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Dungeons;

/// <summary>
/// Tracks the MVP of the dungeon the player is standing in: a boss pin on the
/// minimap, and a line saying which way he is.
/// </summary>
public static class RoDungeonMvpTrack
{
	/// <summary>
	/// Vertical gap beyond which the MVP counts as being on another level rather than given a
	/// distance and side.
	/// </summary>
	private const float LevelGap = 50f;

	private static Character _mvp;
	private static Minimap.PinData _pin;
	private static float _next;

	public static void Update(Player player)
	{
		if (Time.time < _next)
		{
			return;
		}
		// The scan over all characters runs at most twice a second; Where reads the MVP cached
		// here between scans.
		_next = Time.time + 0.5f;
		_mvp = Find(player);
		if (!Minimap.instance)
		{
			// Without a minimap any old pin is dropped without RemovePin, so a new one is added
			// once the minimap exists again.
			_pin = null;
			return;
		}
		if (!_mvp)
		{
			Clear();
			return;
		}
		if (_pin == null)
		{
			// One pin is reused and moved each update, so the map holds at most one boss pin from
			// here.
			_pin = Minimap.instance.AddPin(_mvp.transform.position,
				Minimap.PinType.Boss, _mvp.m_name, false, false);
		}
		else
		{
			_pin.m_pos = _mvp.transform.position;
		}
	}

	// Distance and direction to the MVP, relative to where the camera looks;
	// null while no MVP is tracked.
	public static string Where(Player player)
	{
		if (!_mvp)
		{
			return null;
		}
		Vector3 to = _mvp.transform.position - player.transform.position;
		if (Mathf.Abs(to.y) > LevelGap)
		{
			return _mvp.m_name + ": on another level";
		}
		// Height is dropped so the distance is along the ground and the angle is taken about the
		// up axis only.
		to.y = 0f;
		Vector3 look = Utils.GetMainCamera()
			? Utils.GetMainCamera().transform.forward
			: player.transform.forward;
		look.y = 0f;
		float off = Vector3.SignedAngle(look, to, Vector3.up);
		// Angles are signed about up: within 45 degrees is ahead, past 135 behind, otherwise
		// positive is right. For example, 90 gives "right" and -170 gives "behind".
		string side = Mathf.Abs(off) < 45f ? "ahead"
			: Mathf.Abs(off) > 135f ? "behind"
			: off > 0f ? "right" : "left";
		return _mvp.m_name + ": " + to.magnitude.ToString("0") + " m " + side;
	}

	// A living MVP inside the same dungeon as the player.
	private static Character Find(Player player)
	{
		if (!player.InInterior())
		{
			return null;
		}
		RoDungeonState here = RoDungeonState.Of(player.transform.position);
		if (!here)
		{
			return null;
		}
		foreach (Character c in Character.GetAllCharacters())
		{
			// The first living match is returned, so with two MVPs in one cave only one is
			// tracked.
			if (c && !c.IsDead() && c.InInterior() && RoMvps.Of(c) != null
				&& RoDungeonState.Of(c.transform.position) == here)
			{
				return c;
			}
		}
		return null;
	}

	private static void Clear()
	{
		if (_pin != null && Minimap.instance)
		{
			Minimap.instance.RemovePin(_pin);
		}
		_pin = null;
	}

	public static void Destroy()
	{
		Clear();
		_mvp = null;
	}
}

/// <summary>
/// A dungeon instance's state, kept on its proxy's ZDO: the refill clock, the
/// kill gauge, Andvari's stock and the MVP's visits.
/// </summary>
public class RoDungeonState : MonoBehaviour
{
	/// <summary>How long the cave lies empty before it fills again.</summary>
	public const int RefillDays = 3;

	internal const string FillKey = "ro_dungeon_fill";
	internal const string FillDayKey = "ro_dungeon_fill_day";
	/// <summary>
	/// Horizontal radius around the proxy that counts as inside this dungeon; height is ignored so
	/// every level of the interior falls within it.
	/// </summary>
	internal const float Reach = 170f;

	public string m_location;
	private ZNetView _proxy;
	private static readonly List<RoDungeonState> Loaded = new();

	internal DungeonDef Def => DungeonDefs.Find(m_location);

	private void OnEnable() => Loaded.Add(this);
	private void OnDisable() => Loaded.Remove(this);

	private void Start()
	{
		_proxy = GetComponentInParent<ZNetView>();
		if (_proxy && _proxy.IsValid())
		{
			// Unregistering first keeps a second Start on the same proxy from registering the
			// handler twice.
			_proxy.Unregister(GaugeRpc);
			_proxy.Register<int>(GaugeRpc, RPC_AddGauge);
		}
		InvokeRepeating(nameof(Check), 3f, 10f);
	}

	internal ZDO Record() => _proxy && _proxy.IsValid() ? _proxy.GetZDO() : null;

	internal static RoDungeonState Of(Vector3 point)
	{
		foreach (RoDungeonState dungeon in Loaded)
		{
			// The first loaded dungeon within reach wins, so overlapping reaches resolve by load
			// order.
			if (dungeon && Flat(dungeon.transform.position - point).sqrMagnitude
				< Reach * Reach)
			{
				return dungeon;
			}
		}
		return null;
	}

	// The mob spot in the cave nearest the point; the point itself when there
	// is none.
	internal Vector3 NearestSpot(Vector3 point)
	{
		Vector3 best = point;
		float bestD = float.MaxValue;
		for (int i = 0; i < Def.Levels.Length; i++)
		{
			Transform level = transform.Find("Interior/Level" + (i + 1));
			if (!level)
			{
				continue;
			}
			foreach (Vector3 spot in Def.Levels[i].MobSpots)
			{
				Vector3 at = level.TransformPoint(spot);
				float d = (at - point).sqrMagnitude;
				if (d < bestD)
				{
					bestD = d;
					best = at;
				}
			}
		}
		return best;
	}

	// Only the proxy's owner runs the clock, so that every fill is counted once.
	private void Check()
	{
		if (!_proxy || !_proxy.IsValid() || !_proxy.IsOwner() || !EnvMan.instance)
		{
			return;
		}
		ZDO zdo = _proxy.GetZDO();
		int day = EnvMan.instance.GetDay();
		// No stamp marks a proxy that has never been stamped; the first check only records today and
		// starts the clock.
		int last = zdo.GetInt(FillDayKey, int.MinValue);
		if (last == int.MinValue)
		{
			zdo.Set(FillDayKey, day);
			return;
		}
		// A due refill waits while any player is inside, so monsters are never removed around
		// someone.
		if (day - last < RefillDays || PlayerInside())
		{
			CheckMvp(zdo);
			return;
		}
		Refill(zdo, day);
	}

	private void Refill(ZDO zdo, int day)
	{
		// Bumping the fill count is what makes each spawner reset once, since the spawner patch
		// compares its own copy against this value.
		zdo.Set(FillKey, zdo.GetInt(FillKey, 0) + 1);
		zdo.Set(FillDayKey, day);
		// Zeroing the gauge means the MVP has to be earned again in the new fill.
		zdo.Set(GaugeKey, 0);
		foreach ((string what, int _, int _, int tiers) in Def.Wares)
		{
			float chance = Andvari.RareChance(what);
			// A chance of 1 or more always stocks all tiers; otherwise the roll gives all or
			// nothing.
			int tier = chance >= 1f || UnityEngine.Random.value < chance
				? tiers : 0;
			zdo.Set(Andvari.StockKey(what), tier);
			if (chance < 1f && tier > 0)
			{
				Plugin.Log.LogInfo("Dungeons: Andvari in the " + Def.Name + " has a "
					+ what + " this refill");
			}
		}
		int lost = RoDungeons.RemoveMonsters(transform.position);
		Plugin.Log.LogInfo("Dungeons: the " + Def.Name + " at "
			+ transform.position.x.ToString("0") + ", "
			+ transform.position.z.ToString("0") + " refilled "
			+ "(day " + day + "; " + lost + " old monsters gone, Andvari restocked)");
	}

	// The proxy's owner adds the points, so the count goes out as an RPC.
	internal void AddGauge(int points)
	{
		if (_proxy && _proxy.IsValid())
		{
			_proxy.InvokeRPC(GaugeRpc, points);
		}
	}

	private void RPC_AddGauge(long sender, int points)
	{
		if (!_proxy || !_proxy.IsValid() || !_proxy.IsOwner())
		{
			return;
		}
		ZDO zdo = _proxy.GetZDO();
		// Only the owner writes the sum, so points sent from several clients are not lost to
		// overlapping writes.
		zdo.Set(GaugeKey, zdo.GetInt(GaugeKey, 0) + points);
	}

	internal const string GaugeKey = "ro_dungeon_gauge";
	private const string GaugeRpc = "RO_DungeonGauge";
	internal const string MvpEarnedKey = "ro_dungeon_mvp_earned";
	internal const string MvpDoneKey = "ro_dungeon_mvp_done";
	internal const string MvpToldKey = "ro_dungeon_mvp_told";

	internal float Gauge()
	{
		ZDO zdo = Record();
		return zdo == null ? 0f
			: Mathf.Clamp01((float)zdo.GetInt(GaugeKey, 0) / Def.GaugeFull);
	}

	private RoMvpDef Mvp => Def.Mvp?.Invoke();

	/// <summary>
	/// The MVP was killed in here: he is not called again in this fill.
	/// </summary>
	internal void MvpKilled()
	{
		if (!_proxy || !_proxy.IsValid())
		{
			return;
		}
		if (!_proxy.IsOwner())
		{
			// Ownership is claimed so this client can write the mark even when it does not own the
			// proxy.
			_proxy.ClaimOwnership();
		}
		ZDO zdo = _proxy.GetZDO();
		// Done, earned and told all store fill count + 1, so a refill, which bumps the count,
		// stales every mark at once.
		zdo.Set(MvpDoneKey, zdo.GetInt(FillKey, 0) + 1);
	}

	// The MVP's state for this cave as a line of text, or null when there is
	// nothing to tell.
	internal string MvpStatus()
	{
		RoMvpDef mvp = Mvp;
		ZDO zdo = Record();
		if (mvp == null || !mvp.Mob.Built || zdo == null)
		{
			return null;
		}
		double cooldown = Math.Max(0, RoMvps.Remaining(mvp));
		if (zdo.GetInt(MvpDoneKey, 0) == zdo.GetInt(FillKey, 0) + 1)
		{
			// After a kill he returns only once both his own cooldown and the refill are over,
			// whichever is later.
			double next = Math.Max(cooldown, UntilRefill(zdo));
			return next <= 0
				? mvp.Mob.Name + " slain · back after the refill"
				: mvp.Mob.Name + " slain · back in " + RoMvps.Duration(next);
		}
		if (Gauge() < 1f)
		{
			return null;
		}
		if (cooldown > 0)
		{
			return mvp.Mob.Name + " rests · back in " + RoMvps.Duration(cooldown);
		}
		if (RoMvps.OutAt(mvp, out Vector3 at)
			&& Flat(at - transform.position).sqrMagnitude > Reach * Reach)
		{
			return mvp.Mob.Name + " stirs elsewhere";
		}
		return null;
	}

	// Game seconds until the next refill is due.
	private static double UntilRefill(ZDO zdo)
	{
		int stamp = zdo.GetInt(FillDayKey, -1);
		if (stamp < 0 || !EnvMan.instance || !ZNet.instance)
		{
			return 0;
		}
		// Refill time is the stamp day plus RefillDays, in game seconds. For example, stamp 4 with
		// a 1800 s day is due at 12600 s.
		double due = (stamp + RefillDays) * (double)EnvMan.instance.m_dayLengthSec;
		return Math.Max(0, due - ZNet.instance.GetTimeSeconds());
	}

	private float _lastCall = -999f;

	// Calls the MVP onto the last level once the gauge is full and players are
	// there, at most once per fill and not while his cooldown runs.
	private void CheckMvp(ZDO zdo)
	{
		RoMvpDef mvp = Mvp;
		if (mvp == null || !mvp.Mob.Built)
		{
			return;
		}
		int fill = zdo.GetInt(FillKey, 0) + 1;
		if (zdo.GetInt(MvpDoneKey, 0) == fill)
		{
			return;
		}
		Transform level = transform.Find("Interior/Level" + Def.LastLevel);
		if (!level)
		{
			return;
		}
		List<Vector3> players = PlayersOn(level);
		if (players.Count == 0)
		{
			return;
		}
		if (zdo.GetInt(MvpEarnedKey, 0) != fill)
		{
			if (Gauge() < 1f)
			{
				return;
			}
			// The earned mark is set once per fill, so the silence note shows once and the gauge
			// is not checked again this fill.
			zdo.Set(MvpEarnedKey, fill);
			RoMvps.NoteInDungeon(transform.position,
				"The cave falls silent... something stirs in the dark.");
		}
		double wait = RoMvps.Remaining(mvp);
		if (wait > 0)
		{
			// The cooldown note is given once per fill, not on every ten-second check.
			if (zdo.GetInt(MvpToldKey, 0) == fill)
			{
				return;
			}
			zdo.Set(MvpToldKey, fill);
			RoMvps.NoteInDungeon(transform.position,
				"The cave is still: whatever ruled it won't return for another "
					+ RoMvps.Duration(wait) + ".");
			return;
		}
		// Local throttle: a call is attempted at most once a minute on this client, since the done
		// mark is only set on a kill.
		if (Time.time - _lastCall < 60f)
		{
			return;
		}
		_lastCall = Time.time;
		RoMvps.CallInDungeon(mvp, transform.position, Spot(level, players));
	}

	// A mob spot on the last level at a fair distance from the players and away
	// from the level's points; failing that, the spot furthest from both.
	private Vector3 Spot(Transform level, List<Vector3> players)
	{
		LevelDef last = Def.Levels[Def.LastLevel - 1];
		List<Vector3> avoid = last.Points
			.Select(p => level.TransformPoint(p.Position)).ToList();
		var near = new List<Vector3>();
		Vector3 far = Vector3.zero;
		float farGap = -1f;
		foreach (Vector3 s in last.MobSpots)
		{
			Vector3 at = level.TransformPoint(s) + Vector3.up * 0.3f;
			// With no points to avoid, 99 stands for far enough, leaving the player distance to
			// decide.
			float gap = players.Min(p => Flat(p - at).magnitude), away = avoid.Count > 0
				? avoid.Min(p => Flat(p - at).magnitude) : 99f;
			if (gap >= 20f && gap <= 70f && away >= 15f)
			{
				near.Add(at);
			}
			// The fallback maximises the smaller of the two distances, so the spot is far from
			// both players and points.
			float score = Mathf.Min(gap, away);
			if (score > farGap)
			{
				farGap = score;
				far = at;
			}
		}
		return near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : far;
	}

	// The players on the given level of this instance.
	private List<Vector3> PlayersOn(Transform level)
	{
		var positions = new List<Vector3>();
		if (Player.m_localPlayer)
		{
			positions.Add(Player.m_localPlayer.transform.position);
		}
		if (ZNet.instance)
		{
			positions.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));
		}
		return positions.Where(p =>
				Mathf.Abs(p.y - level.position.y) < 40f
				&& Flat(p - transform.position).sqrMagnitude < Reach * Reach)
			.ToList();
	}

	private bool PlayerInside()
	{
		var positions = new List<Vector3>();
		if (Player.m_localPlayer)
		{
			positions.Add(Player.m_localPlayer.transform.position);
		}
		if (ZNet.instance)
		{
			positions.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));
		}
		// Only positions above 4000 in height count as inside, so players in the open world nearby
		// do not hold up a refill.
		return positions.Any(p => p.y > 4000f
			&& Flat(p - transform.position).sqrMagnitude < Reach * Reach);
	}

	private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
}

/// <summary>
/// Resets a dungeon spawner once per fill of its dungeon, so that it spawns
/// again after a refill.
/// </summary>
[HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
[HarmonyPriority(Priority.High)]
internal static class RoDungeonSpawnerRefill
{
	private const string SpawnerFillKey = "ro_dungeon_fill";

	private static void Prefix(CreatureSpawner __instance)
	{
		if (RoDungeonMobs.KindOf(__instance) == null)
		{
			return;
		}
		ZNetView view = __instance.GetComponent<ZNetView>();
		if (!view || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		RoDungeonState state = RoDungeonState.Of(__instance.transform.position);
		ZDO proxy = state?.Record();
		if (proxy == null)
		{
			return;
		}
		int fill = proxy.GetInt(SpawnerFillKey, 0);
		ZDO zdo = view.GetZDO();
		// A spawner already at this fill count is left alone, so it resets at most once per fill.
		if (zdo.GetInt(SpawnerFillKey, 0) >= fill)
		{
			return;
		}
		zdo.Set(SpawnerFillKey, fill);
		// Clearing the link to the spawned creature and the pack count lets the spawner act as
		// empty and spawn again.
		zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
		zdo.Set("ro_dungeon_pack", 0);
	}
}
