// Stand-in for Jotunn.Managers: keeps what the mod adds and registers it into the game's ObjectDB, ZNetScene, piece tables and ZoneSystem when the host raises Jotunn's events (StandIn.JotunnHost).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private static PrefabManager _instance;
        private readonly GameObject _container = Manager.Container("Prefabs");
        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(_container.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var prefab = GetPrefab(baseName);
            if (prefab) return CreateClonedPrefab(name, prefab);
            Log.LogWarning($"Failed to clone prefab {baseName}: not found");
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = Object.Instantiate(prefab, _container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            var name = customPrefab.Prefab ? customPrefab.Prefab.name : null;
            if (name == null || Prefabs.ContainsKey(name)) Log.LogWarning($"Prefab {name} not added: missing or already added");
            else Prefabs.Add(name, customPrefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom) && custom.Prefab) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        internal static void Raise() => Manager.Raise(OnVanillaPrefabsAvailable);

        internal void Register()
        {
            var scene = ZNetScene.instance;
            if (!scene) return;
            foreach (var prefab in Prefabs.Values.Select(p => p.Prefab).Where(p => p))
            {
                int hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
                (prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(prefab);
                scene.m_namedPrefabs.Add(hash, prefab);
            }
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                GameObject go = null;
                if (ZNetScene.instance) go = ZNetScene.instance.GetPrefab(name);
                if (!go && ObjectDB.instance) go = ObjectDB.instance.GetItemPrefab(name);
                if (!go) go = Instance.FindCreated(name);
                if (go is T found && found) return found;
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
            }
        }

        private GameObject FindCreated(string name)
        {
            foreach (Transform child in _container.transform)
            {
                if (child.name == name) return child.gameObject;
            }
            return null;
        }
    }

    public class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        public static ItemManager Instance => _instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem customItem)
        {
            if (!customItem.ItemDrop || _items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                PrefabManager.Log.LogWarning($"Item {(customItem.ItemPrefab ? customItem.ItemPrefab.name : null)} not added: no ItemDrop or already added");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }

        /// <summary>
        /// Always true here, and duplicates are kept; Jotunn warns about a recipe that was already
        /// added and returns false.
        /// </summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            _recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (!customStatusEffect.StatusEffect || _effects.Any(e => e.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                PrefabManager.Log.LogWarning("Status effect not added: missing or already added");
                return false;
            }
            _effects.Add(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            _conversions.Add(itemConversion);
            return true;
        }

        internal static void Raise() => Manager.Raise(OnItemsRegistered);

        internal void Register()
        {
            var db = ObjectDB.instance;
            if (!db) return;
            foreach (var item in _items.Where(i => i.ItemPrefab))
            {
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            }
            db.UpdateRegisters();
            foreach (var effect in _effects)
            {
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            }
            foreach (var custom in _recipes)
            {
                var recipe = custom.Recipe;
                if (db.m_recipes.Contains(recipe)) continue;
                recipe.m_item = custom.Config.Item.Item();
                recipe.m_craftingStation = custom.Config.CraftingStation.Station();
                recipe.m_resources = custom.Config.Requirements.Requirements();
                if (recipe.m_item) db.m_recipes.Add(recipe);
            }
            foreach (var custom in _conversions)
            {
                var fermenter = PrefabManager.Instance.GetPrefab(custom.Config.Station)?.GetComponent<Fermenter>();
                if (!fermenter || fermenter.m_conversion.Contains(custom.Conversion)) continue;
                custom.Conversion = new Fermenter.ItemConversion
                {
                    m_from = custom.Config.FromItem.Item(),
                    m_to = custom.Config.ToItem.Item(),
                    m_producedItems = custom.Config.ProducedItems
                };
                if (custom.Conversion.m_from && custom.Conversion.m_to) fermenter.m_conversion.Add(custom.Conversion);
            }
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => _instance ??= new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.Piece || _pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                PrefabManager.Log.LogWarning($"Piece {customPiece.PiecePrefab.name} not added: no Piece or already added");
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
            return true;
        }

        internal void Register()
        {
            foreach (var custom in _pieces)
            {
                var table = PieceTable(custom.Config.PieceTable);
                if (!table || table.m_pieces.Contains(custom.PiecePrefab)) continue;
                custom.Piece.m_craftingStation = custom.Config.CraftingStation.Station();
                custom.Piece.m_resources = custom.Config.Requirements.Requirements();
                table.m_pieces.Add(custom.PiecePrefab);
            }
        }

        private static PieceTable PieceTable(string name)
        {
            if (ObjectDB.instance)
            {
                foreach (var item in ObjectDB.instance.m_items)
                {
                    var table = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                    if (table && table.name == name) return table;
                }
            }
            return PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();
        }
    }

    public class ZoneManager
    {
        private static ZoneManager _instance;
        private readonly GameObject _container = Manager.Container("Locations");
        private readonly Dictionary<string, CustomLocation> _locations = new Dictionary<string, CustomLocation>();

        public static ZoneManager Instance => _instance ??= new ZoneManager();

        public static event Action OnVanillaLocationsAvailable;

        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(_container.transform, false);
            return container;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (_locations.ContainsKey(customLocation.Name))
            {
                PrefabManager.Log.LogWarning($"Location {customLocation.Name} not added: already added");
                return false;
            }
            _locations.Add(customLocation.Name, customLocation);
            return true;
        }

        public CustomLocation GetCustomLocation(string name) => _locations[name];

        public ZoneSystem.ZoneLocation GetZoneLocation(string name) =>
            ZoneSystem.instance ? ZoneSystem.instance.m_locations.Find(l => l.m_prefabName == name) : null;

        internal static void Raise() => Manager.Raise(OnVanillaLocationsAvailable);

        internal void Register()
        {
            var zones = ZoneSystem.instance;
            if (!zones) return;
            foreach (var location in _locations.Values)
            {
                if (!zones.m_locations.Contains(location.ZoneLocation)) zones.m_locations.Add(location.ZoneLocation);
            }
        }
    }

    public class GUIManager
    {
        private static bool _patched;

        public static bool InputBlocked { get; private set; }

        // While input is blocked, the player takes none: keys typed into a window don't also move or use.
        public static void BlockInput(bool state)
        {
            InputBlocked = state;
            if (_patched) return;
            _patched = true;
            new HarmonyLib.Harmony(Main.ModGuid).Patch(HarmonyLib.AccessTools.Method(typeof(Player), nameof(Player.TakeInput)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(GUIManager), nameof(NoInput)));
        }

        private static void NoInput(ref bool __result) => __result &= !InputBlocked;
    }

    internal static class Manager
    {
        internal static GameObject Container(string name)
        {
            var container = new GameObject(name);
            container.SetActive(false);
            Object.DontDestroyOnLoad(container);
            return container;
        }

        internal static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    PrefabManager.Log.LogError($"Exception in event handler {handler.Method.DeclaringType}.{handler.Method.Name}: {e}");
                }
            }
        }

        internal static void RegisterAll()
        {
            PrefabManager.Instance.Register();
            ItemManager.Instance.Register();
            PieceManager.Instance.Register();
            ZoneManager.Instance.Register();
        }
    }
}

namespace StandIn
{
    public static class JotunnHost
    {
        public static void RaiseVanillaPrefabsAvailable() => Raise(Jotunn.Managers.PrefabManager.Raise);

        public static void RaiseItemsRegistered() => Raise(Jotunn.Managers.ItemManager.Raise);

        public static void RaiseVanillaLocationsAvailable() => Raise(Jotunn.Managers.ZoneManager.Raise);

        /// <summary>
        /// Registration runs both before and after the event here, so anything a handler adds
        /// reaches the game at once. Jotunn instead raises these events from its own hooks into the
        /// game's startup and registers content there.
        /// </summary>
        private static void Raise(Action raise)
        {
            Jotunn.Managers.Manager.RegisterAll();
            raise();
            Jotunn.Managers.Manager.RegisterAll();
        }
    }
}
