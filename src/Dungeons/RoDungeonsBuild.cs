/*
 * Builds the pocket dungeons as custom locations once the vanilla prefabs exist. For each dungeon
 * definition not yet registered, it builds a location prefab and hands it to Jotunn's zone
 * manager. That prefab holds a surface gate, braziers and a portal swirl, plus an interior of
 * stacked levels made of meshed chunks, plants, spawners, Andvari and floor warps. Register must
 * run first: it queues Build and hooks GiveInterior, which fills in each built Location's interior
 * box once vanilla locations are available. Shared statics tie the steps together: the inactive
 * _holder parents reusable templates, _locations feeds GiveInterior, and TreeLooks and _fire cache
 * built templates.
 */
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Dungeons
{
  public static partial class RoDungeons
  {
    /// <summary>Each level at its own height, 100 apart.</summary>
    internal static float LevelHeight(int level) => 5000f + 100f * level;

    /// <summary>Registers the dungeons; they are built once the vanilla prefabs are ready.</summary>
    public static void Register()
    {
      // Build reads a vanilla material and vanilla prefabs, so it is queued here rather than
      // called directly.
      VanillaPrefabs.WhenReady(Build);
      // vanilla locations arrive after our load (world generation): top off the interiors then
      Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable -= GiveInterior;
      // Removing the handler just before adding it leaves exactly one subscription even if
      // Register is called more than once.
      Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += GiveInterior;
    }

    /// <summary>
    /// Registers one custom location per dungeon definition that the zone manager does not know
    /// yet, then tops off interiors if a zone system already exists.
    /// </summary>
    private static void Build()
    {
      Material template = HunterVisuals.Template();
      // Without the template material nothing is built or registered; GiveInterior stays hooked
      // but finds _locations empty and does nothing.
      if (!template)
      {
        Plugin.Log.LogWarning("Dungeons: no vanilla material, the dungeons are left out");
        return;
      }

      foreach (DungeonDef dungeon in DungeonDefs.All)
      {
        // This check makes a second Build call skip dungeons already added, so no location is
        // registered twice.
        if (!Registered(dungeon))
        {
          // _holder is created on the first unregistered dungeon and must exist before Location
          // runs, because BrazierFire, Andvari.Template and GiveInterior's fallback parent
          // templates under it; being inactive keeps those templates inactive, and
          // DontDestroyOnLoad keeps them across scene loads.
          if (!_holder)
          {
            _holder = new GameObject("RO_DungeonParts");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
          }

          GameObject prefab = Location(dungeon, template);
          // The radii and flags here repeat the ones Location sets on the Location component
          // (interior 48, exterior 9), so the two sides agree.
          Jotunn.Managers.ZoneManager.Instance.AddCustomLocation(
            new Jotunn.Entities.CustomLocation(prefab, false, new Jotunn.Configs.LocationConfig
            {
              Biome = dungeon.Biome,
              Quantity = RoDungeonBackfill.Quantity,
              Priotized = true,
              ExteriorRadius = 9f,
              InteriorRadius = 48f,
              HasInterior = true,
              InteriorEnvironment = dungeon.Environment,
              ClearArea = true,
              CenterFirst = true,
              MinAltitude = dungeon.MinAltitude,
              MaxTerrainDelta = dungeon.MaxTerrainDelta,
              // dungeons away from each other: no two on one hill
              MinDistanceFromSimilar = 400f,
              Group = Group,
              MaxDistance = dungeon.MaxDistance,
              RandomRotation = dungeon.RandomRotation,
            }));
          Plugin.Log.LogInfo($"Dungeons: {dungeon.Name} registered ({dungeon.Levels.Length} levels)");
        }
      }

      // When Build runs after the zone system already exists, the vanilla-locations event may
      // already be past, so interiors are given right away as well.
      if (ZoneSystem.instance)
        GiveInterior();
    }

    /// <summary>Every ZDO of the world, through the engine's own list.</summary>
    internal static System.Collections.Generic.Dictionary<ZDOID, ZDO> AllZdos()
      => HarmonyLib.Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<System.Collections.Generic.Dictionary<ZDOID, ZDO>>();

    /// <summary>
    /// Destroys every ZDO flagged RO_DungeonMob whose horizontal distance from the gate is under
    /// RoDungeonState.Reach, and returns how many went. Height is ignored on purpose: the levels
    /// sit straight above the gate at LevelHeight, so a flat circle around the gate takes in mobs
    /// on every level.
    /// </summary>
    internal static int RemoveMonsters(Vector3 gate)
    {
      System.Collections.Generic.Dictionary<ZDOID, ZDO> all = AllZdos();
      // A null dictionary means nothing can be searched, and counts as zero removed.
      if (all == null)
        return 0;
      // Comparing squared distances against the squared reach avoids a square root for every ZDO
      // in the world.
      const float reach = RoDungeonState.Reach * RoDungeonState.Reach;
      // Collecting into a list first keeps the engine's dictionary from being enumerated while
      // ZDOs are being destroyed.
      System.Collections.Generic.List<ZDO> gone = all.Values
        .Where(z => z.GetBool("RO_DungeonMob", false)
          && new Vector2(z.GetPosition().x - gate.x, z.GetPosition().z - gate.z).sqrMagnitude < reach)
        .ToList();
      foreach (ZDO zdo in gone)
      {
        // Each ZDO is claimed for this session before DestroyZDO, so the destroy is issued as its
        // owner.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
      }

      return gone.Count;
    }

    /// <summary>
    /// The zone manager's lookup may throw KeyNotFoundException for an unknown name; both that
    /// exception and a null result count as not registered.
    /// </summary>
    private static bool Registered(DungeonDef def)
    {
      try
      {
        return Jotunn.Managers.ZoneManager.Instance.GetCustomLocation(def.Location) != null;
      }
      catch (KeyNotFoundException)
      {
        return false;
      }
    }

    /// <summary>Gives each dungeon the interior box of the vanilla crypt, or a box of its own.</summary>
    private static void GiveInterior()
    {
      // Locations already destroyed or already holding an interior are skipped, so the repeated
      // calls from Build and from each event are harmless.
      foreach (Location location in _locations)
      {
        if (!location || location.m_interiorPrefab)
          continue;

        // The crypt is looked up again for each location; its interior box is shared by reference,
        // not copied.
        ZoneSystem.ZoneLocation crypt = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation("Crypt2");
        if (crypt != null && crypt.m_prefab.IsValid)
        {
          // Load brings in the soft-referenced prefab so its Asset and Location component can be
          // read.
          crypt.m_prefab.Load();
          Location cryptLocation = crypt.m_prefab.Asset ? crypt.m_prefab.Asset.GetComponent<Location>() : null;
          if (cryptLocation && cryptLocation.m_interiorPrefab)
            location.m_interiorPrefab = cryptLocation.m_interiorPrefab;
        }

        // Fallback box: a trigger BoxCollider with an EnvZone, parented under the inactive _holder
        // so the template itself never runs; it is only made when _holder exists.
        if (!location.m_interiorPrefab && _holder)
        {
          GameObject interior = new GameObject("RO_DungeonInterior");
          interior.transform.SetParent(_holder.transform, false);
          interior.AddComponent<BoxCollider>().isTrigger = true;
          interior.AddComponent<EnvZone>();
          location.m_interiorPrefab = interior;
          Plugin.Log.LogWarning("Dungeons: Crypt2's interior box not found, using our own");
        }
      }
    }

    /// <summary>
    /// Builds one dungeon's location prefab. Order matters: every level is built first so the
    /// arrivals dictionary is full before the exterior gateway and the warps look up their targets
    /// by key.
    /// </summary>
    private static GameObject Location(DungeonDef dungeon, Material template)
    {
      GameObject container = Jotunn.Managers.ZoneManager.Instance.CreateLocationContainer(dungeon.Location);
      Location location = container.AddComponent<Location>();
      // RoDungeonState on the container is given the location name it belongs to.
      container.AddComponent<RoDungeonState>().m_location = dungeon.Location;
      location.m_hasInterior = true;
      location.m_interiorRadius = 48f;
      location.m_interiorEnvironment = dungeon.Environment;
      location.m_exteriorRadius = 9f;
      location.m_noBuild = true;
      location.m_clearArea = true;
      location.m_discoverLabel = dungeon.Name;
      // Recorded so GiveInterior can later give this Location an interior box.
      _locations.Add(location);

      // Flattens a 4.5 m circle around the gate and smooths the ground out to 8 m, painting it
      // cleared.
      GameObject levelTerrain = new GameObject("LevelTerrain");
      levelTerrain.transform.SetParent(container.transform, false);
      TerrainModifier terrain = levelTerrain.AddComponent<TerrainModifier>();
      terrain.m_level = true;
      terrain.m_levelRadius = 4.5f;
      terrain.m_square = false;
      terrain.m_smooth = true;
      terrain.m_smoothRadius = 8f;
      terrain.m_paintCleared = true;

      // Gate returns null when the RO_DungeonGate model is missing; the rest of the location is
      // still built without the gate mesh.
      GameObject gate = Gate(template, dungeon.Warp);
      if (gate)
        gate.transform.SetParent(container.transform, false);

      GameObject fire = BrazierFire();
      if (fire)
      {
        // Two copies of the shared brazier fire, mirrored at x = ±2.05 m and 3.85 m up, parented
        // to the container.
        foreach (float x in new[] { -2.05f, 2.05f })
        {
          GameObject brazier = Object.Instantiate(fire, container.transform, false);
          brazier.name = "Fire";
          brazier.transform.localPosition = new Vector3(x, 3.85f, 0.05f);
        }
      }

      GameObject swirl = new GameObject("PortalSwirl");
      swirl.transform.SetParent(container.transform, false);
      Swirls(swirl, new Vector3(0f, 2.05f, 0.02f), 2.4f, dungeon.Warp);

      // The gateway sits 1.45 m up; its 2 × 3.2 × 0.4 m trigger box is centred 0.6 m above and
      // 0.45 m behind that point.
      Teleport gateway = Gateway(container.transform, "Gateway", new Vector3(0f, 1.45f, 0.4f), 0f,
        new Vector3(0f, 0.6f, -0.45f), new Vector3(2f, 3.2f, 0.4f));
      gateway.m_hoverText = "$location_enter";
      gateway.m_enterText = dungeon.Name;
      // OutsideArrival, 2.6 m in front of the gate, is the target of both warps that lead out of
      // the dungeon.
      Transform outside = Marker(container.transform, "OutsideArrival", new Vector3(0f, 0.6f, 2.6f), 0f);

      GameObject interiorRoot = new GameObject("Interior");
      interiorRoot.transform.SetParent(container.transform, false);
      // Only dungeons marked OpenSky get RoDungeonSky on the interior root.
      if (dungeon.OpenSky)
        interiorRoot.AddComponent<RoDungeonSky>();

      Dictionary<string, Transform> arrivals = new Dictionary<string, Transform>();
      List<(Transform Root, LevelDef Def)> levels = new List<(Transform Root, LevelDef Def)>();
      // Levels are numbered from 1 for their names and heights, while Textures here and Mobs below
      // are indexed from 0 by the same n, so both must be at least as long as Levels.
      for (int n = 0; n < dungeon.Levels.Length; n++)
      {
        LevelDef def = dungeon.Levels[n];
        Transform root = BuildLevel(def, n + 1, dungeon.Textures[n], template, fire, interiorRoot.transform, dungeon.LightReach, dungeon.LightGlow);
        levels.Add((root, def));
        // Each point whose kind starts with "Arrive" becomes a marker 0.3 m above it, keyed by
        // level name plus kind; for example, level "L1" with kind "ArriveStart" gives
        // "L1ArriveStart". A repeated key keeps the last marker.
        foreach (PointDef point in def.Points.Where(p => p.Kind.StartsWith("Arrive")))
          arrivals[def.Name + point.Kind] = Marker(root, point.Kind, point.Position + Vector3.up * 0.3f, point.Yaw);
      }

      for (int n = 0; n < levels.Count; n++)
      {
        LevelMobs mobs = dungeon.Mobs[n];
        // A level without MobSpots gets an empty list, so only Den spawners can appear on it.
        Vector3[] spots = levels[n].Def.MobSpots ?? new Vector3[0];
        // Spots are split in turn. Alt takes those AltSpot picks and they leave the pool, then
        // Alt2 takes its picks from what is left, and Main gets the rest. No spot gets two of
        // these spawners, while Den uses the separate Bears list.
        if (mobs.Alt != null)
        {
          Spawners(levels[n].Root, RoDungeonMobs.SpawnerPrefab(mobs.Alt), spots.Where(p => RoDungeonMobs.AltSpot(p, mobs.AltShare)).ToArray());
          spots = spots.Where(p => !RoDungeonMobs.AltSpot(p, mobs.AltShare)).ToArray();
        }

        if (mobs.Alt2 != null)
        {
          Spawners(levels[n].Root, RoDungeonMobs.SpawnerPrefab(mobs.Alt2), spots.Where(p => RoDungeonMobs.Alt2Spot(p, mobs.Alt2Share)).ToArray());
          spots = spots.Where(p => !RoDungeonMobs.Alt2Spot(p, mobs.Alt2Share)).ToArray();
        }

        Spawners(levels[n].Root, RoDungeonMobs.SpawnerPrefab(mobs.Main), spots);
        if (mobs.Den != null)
          Spawners(levels[n].Root, RoDungeonMobs.SpawnerPrefab(mobs.Den), levels[n].Def.Bears);
      }

      // AndvariLevel is a 0-based index into the built levels; Andvari is placed only if that
      // level exists and a template was made.
      GameObject andvari = Andvari.Template(dungeon, _holder.transform, template);
      if (andvari && levels.Count > dungeon.AndvariLevel)
        Object.Instantiate(andvari, levels[dungeon.AndvariLevel].Root, false).name = "Andvari";

      // "L1ArriveStart" must exist or this lookup throws. The exterior gateway goes 1 m behind the
      // start marker's facing and 0.7 m up, under the same level root. For example, a start point
      // at (0, 0, 0) with yaw 0 has its marker at (0, 0.3, 0), putting the gateway at (0, 1.0,
      // -1).
      Transform start = arrivals["L1ArriveStart"];
      GameObject exteriorGateway = new GameObject("ExteriorGateway");
      exteriorGateway.transform.SetParent(start.parent, false);
      exteriorGateway.transform.localRotation = start.localRotation;
      exteriorGateway.transform.localPosition = start.localPosition - start.localRotation * Vector3.forward + Vector3.up * 0.7f;
      Teleport exit = exteriorGateway.AddComponent<Teleport>();
      exit.m_hoverText = "$location_exit";
      // The surface gateway and the level-1 gateway target each other, so entering and leaving use
      // this pair of teleports.
      gateway.m_targetPoint = exit;
      exit.m_targetPoint = gateway;

      // Only these four level-plus-kind keys become warps; a null message marks a warp that leaves
      // the dungeon. The initializer reads "L2ArriveStart" and "L1ArriveFromBelow" at once, so
      // every dungeon must define them or building throws KeyNotFoundException.
      Dictionary<string, (Transform Target, string Message)> warps = new Dictionary<string, (Transform Target, string Message)>
      {
        { "L1WarpOut", (outside, null) },
        { "L1WarpDown", (arrivals["L2ArriveStart"], dungeon.Name + ", level 2") },
        { "L2WarpUp", (arrivals["L1ArriveFromBelow"], dungeon.Name + ", level 1") },
        { "L2WarpExit", (outside, null) },
      };
      foreach ((Transform root, LevelDef def) in levels)
      {
        foreach (PointDef point in def.Points.Where(p => p.Kind.StartsWith("Warp")))
        {
          // Warp points with no entry in the table are skipped without a warning.
          if (warps.TryGetValue(def.Name + point.Kind, out (Transform Target, string Message) warp))
          {
            // Each warp gets a floor swirl, a 1.1 m trigger sphere centred 0.9 m up, an RoWarp
            // aimed at its target, and a label; m_leave is set exactly for the warps with no
            // message.
            GameObject go = new GameObject(point.Kind);
            go.transform.SetParent(root, false);
            go.transform.localPosition = point.Position;
            go.transform.localRotation = Quaternion.Euler(0f, point.Yaw, 0f);
            FloorWarp(go, dungeon.Warp);
            SphereCollider trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1.1f;
            trigger.center = Vector3.up * 0.9f;
            RoWarp roWarp = go.AddComponent<RoWarp>();
            roWarp.m_target = warp.Target;
            roWarp.m_message = warp.Message;
            roWarp.m_leave = warp.Message == null;
            WarpLabel(go, warp.Message == null ? "Warp: out of the dungeon" : "Warp: " + warp.Message);
          }
        }
      }

      return container;
    }

    /// <summary>
    /// The label has its own, larger trigger sphere (radius 2.4 m, centred 1.2 m up) on the
    /// piece_nonsolid layer, holding the text for RoWarpLabel.
    /// </summary>
    private static void WarpLabel(GameObject warp, string text)
    {
      GameObject label = new GameObject("Label") { layer = LayerMask.NameToLayer("piece_nonsolid") };
      label.transform.SetParent(warp.transform, false);
      SphereCollider trigger = label.AddComponent<SphereCollider>();
      trigger.isTrigger = true;
      trigger.radius = 2.4f;
      trigger.center = Vector3.up * 1.2f;
      label.AddComponent<RoWarpLabel>().m_text = text;
    }

    /// <summary>
    /// Builds level n under the interior root at LevelHeight(n): level 1 sits 5100 above the
    /// container, level 2 at 5200.
    /// </summary>
    private static Transform BuildLevel(LevelDef def, int n, (string Floor, string Wall) textures, Material template,
      GameObject fire, Transform interior, float reach, float glow)
    {
      Transform level = new GameObject("Level" + n).transform;
      level.SetParent(interior, false);
      level.localPosition = Vector3.up * LevelHeight(n);
      Texture2D floor = Png(textures.Floor);
      Texture2D wall = Png(textures.Wall);
      // Only the Odin floor texture brings an extra stone texture, used for material slots 24 and
      // 25 further down.
      Texture2D stone = textures.Floor == "RO_Odin_Floor.png" ? Png("RO_Odin_Stone.png") : null;
      int layer = LayerMask.NameToLayer("static_solid");

      // Each chunk name is a model; a missing model is logged and skipped, leaving a gap in the
      // level.
      foreach (string chunk in def.Chunks)
      {
        WeaponModels.Model model = WeaponModels.Load(chunk);
        if (model == null)
        {
          Plugin.Log.LogWarning($"Dungeons: {chunk}.rjm missing");
          continue;
        }

        GameObject go = new GameObject(chunk) { layer = layer };
        go.transform.SetParent(level, false);
        go.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(model, chunk);
        Material[] materials = WeaponModels.Materials(model, template, chunk);
        // Slot 0 takes the floor texture and slot 1 the wall texture, so every chunk model needs
        // at least two materials.
        materials[0] = Painted(materials[0], floor);
        materials[1] = Painted(materials[1], wall);
        // The stone pass needs more than 25 materials. Its colours are set after Painted has reset
        // them to white, and it then sets gloss to zero on every material, overriding the 0.12
        // that Painted gave.
        if (stone && materials.Length > 25)
        {
          materials[24] = Painted(materials[24], stone);
          materials[25] = Painted(materials[25], stone);
          materials[25].color = new Color(0.76f, 0.78f, 0.72f);
          materials[0].color = new Color(0.7f, 0.7f, 0.68f);
          materials[24].color = new Color(0.82f, 0.82f, 0.8f);
          foreach (Material material in materials)
          {
            if (material.HasProperty("_Glossiness"))
              material.SetFloat("_Glossiness", 0f);
            if (material.HasProperty("_MetalGloss"))
              material.SetFloat("_MetalGloss", 0f);
          }
        }

        // Walls whose texture name contains "Magma" also emit light, using the wall texture as the
        // emission map.
        if (textures.Wall.Contains("Magma"))
          Glowing(materials[1], wall);
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;

        // Collision comes from a separate chunk + "_col" model using all its submeshes; a chunk
        // without one has no collider.
        WeaponModels.Model collider = WeaponModels.Load(chunk + "_col");
        if (collider != null)
          go.AddComponent<MeshCollider>().sharedMesh = Solid(collider, collider.Submeshes.Count, chunk);

        // Model lights are scaled by the brazier constants and the dungeon's factors; for example,
        // range 5 with reach 1 gives 5 × 2 × 1 = 10 m, and intensity 1 with glow 1 gives 1.4. They
        // flicker.
        foreach (WeaponModels.Glow light in model.Lights)
          Lamp(go.transform, light.Position, light.Colour, light.Range * BrazierReach * reach, light.Intensity * BrazierGlow * glow, true);
      }

      if (fire)
      {
        foreach (Vector3 spot in def.Fires)
        {
          GameObject brazier = Object.Instantiate(fire, level, false);
          brazier.name = "Fire";
          // Level fires are sunk 0.1 m below their listed spot.
          brazier.transform.localPosition = spot - Vector3.up * 0.1f;
        }
      }

      Trees(level, def.Trees);
      Bushes(level, def.Bushes);
      if (def.Grass != null && def.Grass.Length != 0)
        level.gameObject.AddComponent<RoDungeonGrass>().m_patches = def.Grass;
      return level;
    }

    private static void Trees(Transform level, Vector4[] trees)
    {
      if (trees == null)
        return;

      // Worked example: a tree at x = 10, z = 4 gives 590 + 92 = 682, so kind 682 % 2 = 0
      // (Beech1), yaw 682 % 360 = 322°, and scale factor 0.85 + 2 × 0.06 = 0.97. The size is then
      // 0.30 × w × 0.97.
      foreach (Vector4 tree in trees)
      {
        // The same position hash as Bushes picks the kind, turn and size.
        int hash = Mathf.Abs(Mathf.RoundToInt(tree.x * 59f + tree.z * 23f));
        (string Name, float Size) kind = TreeKinds[hash % TreeKinds.Length];
        // A missing vanilla prefab skips that tree but not the rest.
        GameObject look = TreeLook(kind.Name);
        if (!look)
          continue;

        GameObject go = Object.Instantiate(look, level, false);
        go.name = kind.Name;
        go.SetActive(true);
        go.transform.localPosition = new Vector3(tree.x, tree.y - 0.1f, tree.z);
        go.transform.localRotation = Quaternion.Euler(0f, hash % 360, 0f);
        go.transform.localScale = Vector3.one * kind.Size * tree.w * (0.85f + hash % 5 * 0.06f);
      }
    }

    private static void Bushes(Transform level, Vector4[] bushes)
    {
      if (bushes == null)
        return;

      foreach (Vector4 bush in bushes)
      {
        // The same hash as Trees, so a bush and a tree at the same x and z get the same turn and
        // scale factor; the fixed % 2 matches the two BushKinds.
        int hash = Mathf.Abs(Mathf.RoundToInt(bush.x * 59f + bush.z * 23f));
        (string Name, float Size) kind = BushKinds[hash % 2];
        GameObject look = TreeLook(kind.Name);
        if (!look)
          continue;

        GameObject go = Object.Instantiate(look, level, false);
        go.name = kind.Name;
        go.SetActive(true);
        go.transform.localPosition = new Vector3(bush.x, bush.y - 0.1f, bush.z);
        go.transform.localRotation = Quaternion.Euler(0f, hash % 360, 0f);
        go.transform.localScale = Vector3.one * kind.Size * bush.w * (0.85f + hash % 5 * 0.06f);
      }
    }

    /// <summary>A vanilla plant stripped down to its looks, kept for reuse.</summary>
    private static GameObject TreeLook(string prefab)
    {
      // Cached looks are reused; an entry whose object has been destroyed fails the check and is
      // rebuilt.
      if (TreeLooks.TryGetValue(prefab, out GameObject look) && look)
        return look;

      GameObject source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
      if (!source)
      {
        Plugin.Log.LogWarning($"Dungeons: no {prefab} for the trees");
        return null;
      }

      GameObject holder = new GameObject("RO_TreeLooks");
      holder.SetActive(false);
      Object.DontDestroyOnLoad(holder);
      // The copy is made under an inactive holder, so its scripts do not start while it is being
      // stripped.
      look = Object.Instantiate(source, holder.transform, false);
      look.name = "RO_TreeLook_" + prefab;
      // Three passes let components blocked by a dependant component be removed once that
      // dependant has gone in an earlier pass.
      for (int pass = 0; pass < 3; pass++)
      {
        foreach (Component component in look.GetComponentsInChildren<Component>(true))
        {
          if (component is MonoBehaviour || component is Collider || component is Rigidbody)
            Object.DestroyImmediate(component);
        }
      }

      // Find only searches direct children by name, so only top-level "viewblock" and "log_spawnp"
      // objects are removed.
      foreach (string child in new[] { "viewblock", "log_spawnp" })
      {
        Transform found = look.transform.Find(child);
        if (found)
          Object.DestroyImmediate(found.gameObject);
      }

      // The look is made inactive before it leaves the inactive holder, so it never becomes live
      // on its own; the holder is then discarded.
      look.SetActive(false);
      look.transform.SetParent(null, false);
      Object.DontDestroyOnLoad(look);
      Object.DestroyImmediate(holder);
      TreeLooks[prefab] = look;
      return look;
    }

    private static void Spawners(Transform level, GameObject prefab, Vector3[] spots)
    {
      // A null prefab or a null spot list places nothing.
      if (!prefab || spots == null)
        return;

      foreach (Vector3 spot in spots)
      {
        GameObject spawner = Object.Instantiate(prefab, level, false);
        spawner.name = prefab.name;
        spawner.transform.localPosition = spot + Vector3.up * 0.5f;
        // Yaw comes from position: for example, x = 2, z = 3 gives 74 + 33 = 107°. Negative
        // coordinates can give a negative remainder, which Euler accepts as the same turn.
        spawner.transform.localRotation = Quaternion.Euler(0f, (spot.x * 37f + spot.z * 11f) % 360f, 0f);
      }
    }

    private static Transform Marker(Transform parent, string name, Vector3 pos, float yaw)
    {
      GameObject marker = new GameObject(name);
      marker.transform.SetParent(parent, false);
      marker.transform.localPosition = pos;
      marker.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
      return marker.transform;
    }

    /// <summary>
    /// Returns the Teleport on a new child whose trigger box is placed in the child's own space.
    /// </summary>
    private static Teleport Gateway(Transform parent, string name, Vector3 pos, float yaw, Vector3 boxCentre, Vector3 boxSize)
    {
      GameObject gateway = new GameObject(name);
      gateway.transform.SetParent(parent, false);
      gateway.transform.localPosition = pos;
      gateway.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
      BoxCollider box = gateway.AddComponent<BoxCollider>();
      box.isTrigger = true;
      box.center = boxCentre;
      box.size = boxSize;
      return gateway.AddComponent<Teleport>();
    }

    /// <summary>
    /// Returns null when the gate model is missing. The last material takes the warp colour, and
    /// the last submesh is left out of the collider.
    /// </summary>
    private static GameObject Gate(Material template, Color warp)
    {
      WeaponModels.Model model = WeaponModels.Load("RO_DungeonGate");
      if (model == null)
        return null;

      GameObject gate = new GameObject("Gate");
      gate.layer = LayerMask.NameToLayer("static_solid");
      gate.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(model, "RO_DungeonGate");
      Material[] materials = WeaponModels.Materials(model, template, "RO_DungeonGate");
      Tint(materials[materials.Length - 1], warp);
      gate.AddComponent<MeshRenderer>().sharedMaterials = materials;
      gate.AddComponent<MeshCollider>().sharedMesh = Solid(model, model.Submeshes.Count - 1, "RO_DungeonGate");
      foreach (WeaponModels.Glow light in model.Lights)
      {
        // Lights bluer than red take the dungeon's warp colour and stay steady; all others keep
        // their colour and flicker.
        bool blue = light.Colour.b > light.Colour.r;
        Lamp(gate.transform, light.Position, blue ? warp : light.Colour, light.Range, light.Intensity, !blue);
      }

      return gate;
    }

    private static void FloorWarp(GameObject go, Color colour)
    {
      // The flat swirl is turned 90° about x so its discs lie on the floor, 0.08 m up.
      GameObject flat = new GameObject("Flat");
      flat.transform.SetParent(go.transform, false);
      flat.transform.localPosition = Vector3.up * 0.08f;
      flat.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
      Swirls(flat, Vector3.zero, 2.4f, colour);

      // Streaks rise from a 1 m circle turned to face up; the loop flag is set again on the
      // returned module after setup.
      ParticleSystem.MainModule streak = FxBuilder.Particles(go, "Streak", p =>
      {
        ParticleSystem.MainModule main = p.main;
        main.duration = 5f;
        main.loop = true;
        main.startLifetime = 1.4f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
        main.startColor = new Color(colour.r, colour.g, colour.b, 0.8f);
        main.maxParticles = 60;
        ParticleSystem.EmissionModule emission = p.emission;
        emission.rateOverTime = 22f;
        ParticleSystem.ShapeModule shape = p.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 1f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        FxBuilder.Fade(p, Color.white, Color.white, Color.white, 0.8f);
      }, Vector3.up * 0.1f).main;
      streak.loop = true;
      FxBuilder.ApplyMaterials(go);
      // A steady 6 m light in the warp colour, 1.2 m above the floor.
      Lamp(go.transform, Vector3.up * 1.2f, colour, 6f, 1.3f, false);
    }

    /// <summary>
    /// Merges the first count submeshes into one triangle list in submesh 0; 32-bit indices allow
    /// more than 65535 vertices.
    /// </summary>
    private static Mesh Solid(WeaponModels.Model data, int count, string name)
    {
      Mesh mesh = new Mesh
      {
        name = name + "_collider",
        indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
        vertices = data.Positions,
      };
      mesh.SetTriangles(data.Submeshes.Take(count).SelectMany(s => s.Indices).ToArray(), 0);
      mesh.RecalculateBounds();
      return mesh;
    }

    private static Material Painted(Material source, Texture2D tex)
    {
      // Copies the source material so shared materials are not changed; white colour leaves the
      // texture untinted. A null texture keeps the source's own.
      Material material = new Material(source) { name = source.name + "_painted", color = Color.white };
      if (tex)
        material.SetTexture("_MainTex", tex);
      if (material.HasProperty("_Metallic"))
        material.SetFloat("_Metallic", 0f);
      if (material.HasProperty("_Glossiness"))
        material.SetFloat("_Glossiness", 0.12f);
      return material;
    }

    private static void Glowing(Material material, Texture2D tex)
    {
      // The _EMISSION keyword is what turns emission on; the map and colour are only set where the
      // shader has them.
      material.EnableKeyword("_EMISSION");
      if (material.HasProperty("_EmissionMap"))
        material.SetTexture("_EmissionMap", tex);
      if (material.HasProperty("_EmissionColor"))
        material.SetColor("_EmissionColor", Color.white * 0.9f);
    }

    /// <summary>
    /// Sets the colour and a slightly dimmer emission, each only where the shader has that
    /// property.
    /// </summary>
    private static void Tint(Material material, Color colour)
    {
      if (material.HasProperty("_Color"))
        material.SetColor("_Color", colour);
      if (material.HasProperty("_EmissionColor"))
        material.SetColor("_EmissionColor", colour * 0.9f);
    }

    private static Texture2D Png(string name)
    {
      // Textures are embedded resources under "Models/"; a missing one logs a warning and returns
      // null, which Painted then ignores.
      using (System.IO.Stream stream = typeof(RoDungeons).Assembly.GetManifestResourceStream("Models/" + name))
      {
        if (stream == null)
        {
          Plugin.Log.LogWarning($"Dungeons: Models/{name} not embedded");
          return null;
        }

        byte[] bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        // The 2×2 size is replaced by the image's own size when LoadImage runs; mipmaps are on and
        // the texture repeats so floors and walls can tile.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.LoadImage(bytes);
        texture.wrapMode = TextureWrapMode.Repeat;
        return texture;
      }
    }

    /// <summary>
    /// Point lights without shadows, forced per-pixel; LightFlicker is added only when flicker is
    /// asked for.
    /// </summary>
    private static void Lamp(Transform parent, Vector3 pos, Color colour, float range, float intensity, bool flicker)
    {
      GameObject go = new GameObject("Light");
      go.transform.SetParent(parent, false);
      go.transform.localPosition = pos;
      Light light = go.AddComponent<Light>();
      light.type = LightType.Point;
      light.color = colour;
      light.range = range;
      light.intensity = intensity;
      light.shadows = LightShadows.None;
      light.renderMode = LightRenderMode.ForcePixel;
      if (flicker)
        go.AddComponent<LightFlicker>();
    }

    private static GameObject BrazierFire()
    {
      // Built once and cached; it needs _holder to exist, as Build ensures before calling
      // Location.
      if (_fire)
        return _fire;

      _fire = new GameObject("RO_DungeonFire");
      _fire.transform.SetParent(_holder.transform, false);
      (string Name, float Rate, float Size, float Life)[] flames =
      {
        ("FlameA", 14f, 0.55f, 0.7f),
        ("FlameB", 10f, 0.45f, 0.55f),
      };
      foreach ((string name, float rate, float size, float life) in flames)
      {
        ParticleSystem.MainModule flame = FxBuilder.Particles(_fire, name, p =>
        {
          ParticleSystem.MainModule main = p.main;
          main.duration = 1f;
          main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
          main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1f);
          main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size);
          main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
          main.startColor = Color.white;
          main.maxParticles = 30;
          main.simulationSpace = ParticleSystemSimulationSpace.Local;
          ParticleSystem.EmissionModule emission = p.emission;
          emission.enabled = true;
          emission.rateOverTime = rate;
          ParticleSystem.ShapeModule shape = p.shape;
          shape.enabled = true;
          shape.shapeType = ParticleSystemShapeType.Cone;
          shape.angle = 8f;
          shape.radius = 0.14f;
          shape.rotation = new Vector3(-90f, 0f, 0f);
          FxBuilder.Grow(p, 1f, 0.25f);
          FxBuilder.Fade(p, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.55f, 0.15f), new Color(0.8f, 0.2f, 0.05f), 0.95f);
        }, Vector3.zero).main;
        flame.loop = true;
        flame.prewarm = true;
      }

      // FireTextures maps each flame's name to its texture, so the names here must match that
      // table.
      FxBuilder.ApplyRoTextures(_fire, FireTextures);
      // the crackle of the vanilla floor brazier
      GameObject brazier = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_brazierfloor01");
      // If the vanilla brazier or its sound child is missing, the fire is simply silent.
      Transform sound = brazier ? brazier.transform.Find("_enabled_high/sfx_fire_loop") : null;
      if (sound)
        Object.Instantiate(sound.gameObject, _fire.transform, false).transform.localPosition = Vector3.up * 0.3f;
      return _fire;
    }

    private static void Swirls(GameObject go, Vector3 at, float size, Color colour)
    {
      // SwirlA spins one way; SwirlB is brighter, smaller and spins faster the other way; Glow is
      // larger and still.
      Disc(go, "SwirlA", at, new Color(colour.r, colour.g, colour.b, 0.75f), 2.5f, 1.6f, size, 2.4f);
      Disc(go, "SwirlB", at, new Color(Mathf.Min(1f, colour.r + 0.3f), Mathf.Min(1f, colour.g + 0.2f), Mathf.Min(1f, colour.b + 0.3f), 0.5f),
        2f, 1.4f, size * 0.8f, -3.2f);
      Disc(go, "Glow", at, new Color(colour.r, colour.g, colour.b, 0.4f), 3f, 1.2f, size * 1.1f, 0f);
      FxBuilder.ApplyMaterials(go);
    }

    /// <summary>
    /// Zero speed keeps particles on the spot, and local alignment makes them lie in the object's
    /// plane, so they stay flat under FloorWarp's rotated Flat.
    /// </summary>
    private static void Disc(GameObject go, string name, Vector3 at, Color color, float rate, float life, float size, float spin)
    {
      ParticleSystem.MainModule disc = FxBuilder.Particles(go, name, p =>
      {
        ParticleSystem.MainModule main = p.main;
        main.duration = 5f;
        main.loop = true;
        main.startLifetime = life;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.9f, size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = color;
        main.maxParticles = 20;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystem.EmissionModule emission = p.emission;
        emission.rateOverTime = rate;
        if (spin != 0f)
        {
          ParticleSystem.RotationOverLifetimeModule rotation = p.rotationOverLifetime;
          rotation.enabled = true;
          rotation.z = spin;
        }

        FxBuilder.Grow(p, 0.85f, 1.05f);
        FxBuilder.Fade(p, Color.white, Color.white, Color.white, color.a);
        p.GetComponent<ParticleSystemRenderer>().alignment = ParticleSystemRenderSpace.Local;
      }, at).main;
      disc.loop = true;
      disc.playOnAwake = true;
    }

    /// <summary>Places a dungeon 12 m in front of the player (host only).</summary>
    internal static bool SpawnInFront(Player player, string name, out string message)
    {
      // Only the server or a single-player game may spawn; clients get a message and false.
      message = null;
      ZoneSystem zones = ZoneSystem.instance;
      if (!zones || !ZNet.instance || !ZNet.instance.IsServer())
      {
        message = "Only the host (or a single-player game) can spawn a dungeon";
        return false;
      }

      // GetLocation is reached by reflection; a missing method or an unknown name both end in the
      // "No location" message.
      ZoneSystem.ZoneLocation zoneLocation = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(string) })
        ?.Invoke(zones, new object[] { name }) as ZoneSystem.ZoneLocation;
      if (zoneLocation == null || !zoneLocation.m_prefab.IsValid)
      {
        message = $"No location {name} (a full game restart after building?)";
        return false;
      }

      Transform body = player.transform;
      // The spot is 12 m ahead on the horizontal plane, dropped to the ground height there.
      Vector3 forward = new Vector3(body.forward.x, 0f, body.forward.z).normalized;
      Vector3 spot = body.position + forward * 12f;
      spot.y = zones.GetGroundHeight(spot);
      // The dungeon faces the player unless its definition turns RandomRotation off; a name with
      // no definition compares null with false and also faces the player.
      Quaternion rotation = DungeonDefs.Find(name)?.RandomRotation == false ? Quaternion.identity : Quaternion.LookRotation(-forward);

      // SpawnLocation is found by its exact seven-parameter signature; if it is not found, nothing
      // is spawned.
      System.Reflection.MethodInfo spawn = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "SpawnLocation", new[]
      {
        typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion),
        typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool),
      });
      if (spawn == null)
      {
        message = "ZoneSystem.SpawnLocation not found (game update?)";
        return false;
      }

      // The seed is drawn from 0 to 99998, since Random.Range's integer maximum is exclusive.
      spawn.Invoke(zones, new object[]
      {
        zoneLocation, Random.Range(0, 99999), spot, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false,
      });
      message = $"Spawned {name} at {spot.x:0}, {spot.z:0}: walk into its portal";
      return true;
    }
  }
}
