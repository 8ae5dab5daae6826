// Stand-in for the running game: loads the vanilla placeholders from vanilla-prefabs.txt, starts a world (its Game
// spawns the one local Player on the first frame, after the plug-ins load), and types lines into the console (the host
// API the example calls).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// Builds a set of vanilla game objects from the embedded text resource vanilla-prefabs.txt and
    /// then assembles a running game around them. Lines starting with @ set the current kind and
    /// its default words, and every other line becomes one prefab, status effect or environment of
    /// that kind. Links that name other entries (recipes, drops, costs, conversions, field values)
    /// are queued and run only after the whole file is read, so an entry may refer to one defined
    /// below it. StartMenu or StartWorld load this content once and hand the lists to the menu's or
    /// world's managers, and Type feeds a line to the console, reporting any exception through
    /// Output.
    /// </summary>
    public static class VanillaContent
    {
        public static GameObject Container;
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
        public static readonly List<GameObject> OtherPrefabs = new List<GameObject>();
        public static readonly List<GameObject> Items = new List<GameObject>();
        public static readonly List<Recipe> Recipes = new List<Recipe>();
        public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
        public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
        public static readonly List<EnvSetup> Environments = new List<EnvSetup>();
        public static readonly List<ClutterSystem.Clutter> Clutter = new List<ClutterSystem.Clutter>();
        public static readonly List<SpawnSystem.SpawnData> Spawns = new List<SpawnSystem.SpawnData>();
        private static readonly List<Action> Links = new List<Action>();
        private static PieceTable m_table;

        public static void Load()
        {
            if (Container)
                return;
            Container = new GameObject("_VanillaPrefabs");
            Container.SetActive(false);
            Assembly asm = typeof(VanillaContent).Assembly;
            string kind = "object";
            string[] defaults = new string[0];
            using (var reader = new StreamReader(asm.GetManifestResourceStream("vanilla-prefabs.txt")))
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].StartsWith("#"))
                        continue;
                    if (words[0].StartsWith("@"))
                    {
                        kind = words[0].Substring(1);
                        defaults = words.Skip(1).ToArray();
                        continue;
                    }
                    Make(words[0], kind, defaults.Concat(words.Skip(1)).ToArray());
                }
            foreach (Action link in Links)
                link();
            Links.Clear();
        }

        private static T Add<T>(GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();

        private static void Make(string name, string kind, string[] words)
        {
            string lower = name.ToLower();
            Localization.instance.AddWord(lower, name);
            if (kind == "se")
            {
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = name;
                se.m_name = "$se_" + lower;
                // Icons here are blank 1x1 sprites made at load, not the game's artwork.
                se.m_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
                Localization.instance.AddWord("se_" + lower, name);
                StatusEffects.Add(se);
                return;
            }
            if (kind == "env")
            {
                var env = new EnvSetup { m_name = name };
                Environments.Add(env);
                foreach (string word in words)
                    Set(new object[] { env }, word.Remove(word.IndexOf('=')), word.Substring(word.IndexOf('=') + 1), name);
                return;
            }
            var go = new GameObject(name);
            go.transform.SetParent(Container.transform, false);
            Prefabs[name] = go;
            var targets = new List<object>();
            switch (kind)
            {
                case "player":
                case "creature":
                case "animal":
                case "character":
                    Add<ZNetView>(go);
                    go.layer = LayerMask.NameToLayer("character");
                    AddComponents(go, "ZSyncAnimation,CapsuleCollider,Rigidbody");
                    go.GetComponent<CapsuleCollider>().center = Vector3.up;   // as the game's: the body stands on the root
                    Child(go.transform, "Visual:Animator,CharacterAnimEvent");
                    Child(go.transform, "EyePos");
                    go.transform.Find("EyePos").localPosition = Vector3.up * 1.8f;
                    Character c = kind == "player" ? go.AddComponent<Player>() : kind == "creature" ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
                    c.m_name = kind == "player" ? name : "$enemy_" + lower;
                    Localization.instance.AddWord("enemy_" + lower, name);
                    if (kind == "creature")
                    {
                        go.AddComponent<MonsterAI>();
                        go.AddComponent<CharacterDrop>();
                    }
                    else if (kind == "animal")
                        go.AddComponent<AnimalAI>();
                    if (kind == "creature" || kind == "player")
                        go.AddComponent<VisEquipment>();
                    break;
                case "item":
                    Add<ZNetView>(go);
                    go.layer = LayerMask.NameToLayer("item");
                    AddComponents(go, "BoxCollider,Rigidbody");
                    ItemDrop drop = go.AddComponent<ItemDrop>();
                    drop.m_itemData.m_dropPrefab = go;
                    drop.m_itemData.m_shared.m_name = "$item_" + lower;
                    drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
                    Localization.instance.AddWord("item_" + lower, name);
                    Items.Add(go);
                    targets.Add(drop.m_itemData.m_shared);
                    break;
                case "piece":
                    Add<ZNetView>(go);
                    go.AddComponent<Piece>().m_name = "$piece_" + lower;
                    Localization.instance.AddWord("piece_" + lower, name);
                    // Pieces go into whichever table the last table= word created, because this
                    // link runs only after every line is read; with no table= word they are
                    // dropped.
                    Links.Add(() => m_table?.m_pieces.Add(go));
                    break;
                case "netobject":
                    Add<ZNetView>(go);
                    break;
                case "clutter":
                    go.AddComponent<InstanceRenderer>();
                    Clutter.Add(new ClutterSystem.Clutter { m_name = name, m_prefab = go });
                    break;
                case "location":
                    Location location = go.AddComponent<Location>();
                    Locations.Add(new ZoneSystem.ZoneLocation
                    {
                        m_prefabName = name,
                        m_prefab = new SoftReference<GameObject>(Runtime.AddAsset("Assets/World/Locations/" + name + ".prefab", go))
                    });
                    Links.Add(() =>
                    {
                        Transform interior = go.transform.Find("Interior");
                        if (interior)
                        {
                            location.m_hasInterior = true;
                            location.m_interiorPrefab = interior.gameObject;
                            interior.gameObject.AddComponent<EnvZone>();
                        }
                    });
                    break;
            }
            foreach (string word in words)
            {
                int eq = word.IndexOf('=');
                if (word.StartsWith("/"))
                    Child(go.transform, word.Substring(1));
                else if (word.StartsWith("comp="))
                    AddComponents(go, word.Substring(5));
                else if (word.StartsWith("recipe="))
                    Links.Add(() => Recipe(go, word.Substring(7)));
                else if (word.StartsWith("spawn="))
                    Spawns.Add(new SpawnSystem.SpawnData { m_name = name, m_prefab = go, m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), word.Substring(6)) });
                else if (word.StartsWith("drops="))
                    Links.Add(() => go.GetComponent<CharacterDrop>().m_drops.AddRange(word.Substring(6).Split(',').Select(d => new CharacterDrop.Drop { m_prefab = Prefabs[d] })));
                else if (word.StartsWith("cooks="))
                    Links.Add(() => go.GetComponent<CookingStation>().m_conversion.AddRange(word.Substring(6).Split(',').Select(c => new CookingStation.ItemConversion
                    {
                        m_from = Prefabs[c.Split(':')[0]].GetComponent<ItemDrop>(),
                        m_to = Prefabs[c.Split(':')[1]].GetComponent<ItemDrop>()
                    })));
                else if (word.StartsWith("smelts="))
                    Links.Add(() => go.GetComponent<Smelter>().m_conversion.AddRange(word.Substring(7).Split(',').Select(c => new Smelter.ItemConversion
                    {
                        m_from = Prefabs[c.Split(':')[0]].GetComponent<ItemDrop>(),
                        m_to = Prefabs[c.Split(':')[1]].GetComponent<ItemDrop>()
                    })));
                else if (word.StartsWith("at="))
                    go.transform.Find(word.Substring(3, word.IndexOf(':') - 3)).localPosition = (Vector3)Convert(typeof(Vector3), word.Substring(word.IndexOf(':') + 1));
                else if (word.StartsWith("table="))
                    Table(go, word.Substring(6));
                else if (word.StartsWith("cost="))
                    Links.Add(() => go.GetComponent<Piece>().m_resources = word.Substring(5).Split(',').Select(c => new Piece.Requirement
                    {
                        m_resItem = Prefabs[c.Split(':')[0]].GetComponent<ItemDrop>(),
                        m_amount = int.Parse(c.Split(':')[1])
                    }).ToArray());
                else if (word.StartsWith("name="))
                {
                    string[] named = word.Substring(5).Split(':');
                    go.GetComponent<Piece>().m_name = named[0];
                    Localization.instance.AddWord(named[0].TrimStart('$'), named[1].Replace('_', ' '));
                }
                else if (eq > 0)
                    Links.Add(() =>
                    {
                        string path = word.Substring(0, eq);
                        Component only = go.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == path.Split('.')[0]);
                        IEnumerable<object> all = only ? new object[] { only } : targets.Concat(go.GetComponents<Component>());
                        Set(all, only ? path.Substring(path.IndexOf('.') + 1) : path, word.Substring(eq + 1), name);
                    });
            }
            (go.GetComponent<ZNetView>() ? NetPrefabs : OtherPrefabs).Add(go);
        }

        private static void AddComponents(GameObject go, string types)
        {
            foreach (string type in types.Split(','))
            {
                Component added = go.AddComponent(typeof(VanillaContent).Assembly.GetType(type) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + type));
                if (added is Renderer r)
                    r.sharedMaterial = new Material(Shader.Find("Standard")) { name = go.name };
                else if (added is MeshFilter f)
                    f.sharedMesh = new Mesh { name = go.name };
            }
        }

        private static void Child(Transform parent, string path)
        {
            string[] typed = path.Split(':');
            foreach (string part in typed[0].Split('/'))
            {
                Transform next = parent.Find(part);
                if (!next)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(parent, false);
                }
                parent = next;
            }
            if (typed.Length > 1)
                AddComponents(parent.gameObject, typed[1]);
        }

        private static void Table(GameObject item, string tableName)
        {
            var go = new GameObject(tableName);
            go.transform.SetParent(Container.transform, false);
            m_table = go.AddComponent<PieceTable>();
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = m_table;
        }

        private static void Recipe(GameObject item, string station)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_craftingStation = Prefabs[station].GetComponent<CraftingStation>();
            Recipes.Add(recipe);
        }

        private static void Set(IEnumerable<object> targets, string path, string value, string owner)
        {
            string[] parts = path.Split('.');
            foreach (object target in targets)
            {
                object obj = target;
                FieldInfo field = null;
                var outer = new Stack<KeyValuePair<object, FieldInfo>>();
                for (int i = 0; i < parts.Length && obj != null; i++)
                {
                    field = obj.GetType().GetField(parts[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field == null || i == parts.Length - 1)
                        break;
                    object inner = field.GetValue(obj) ?? Activator.CreateInstance(field.FieldType);
                    outer.Push(new KeyValuePair<object, FieldInfo>(obj, field));
                    obj = inner;
                }
                PropertyInfo property = field == null && parts.Length == 1 ? obj.GetType().GetProperty(path) : null;
                if (property != null)
                {
                    property.SetValue(obj, Convert(property.PropertyType, value));
                    return;
                }
                if (field == null)
                    continue;
                field.SetValue(obj, Convert(field.FieldType, value));
                // Boxed structs (damage types) are copies: write each level back into its owner.
                foreach (KeyValuePair<object, FieldInfo> level in outer)
                {
                    level.Value.SetValue(level.Key, obj);
                    obj = level.Key;
                }
                return;
            }
            throw new InvalidDataException("vanilla-prefabs.txt: " + owner + " has no field " + path);
        }

        private static object Convert(Type type, string value)
        {
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(GameObject))
                return Prefabs[value];
            if (type == typeof(Vector3))
            {
                float[] xyz = value.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }
            if (typeof(Component).IsAssignableFrom(type) && value.Contains("/"))
                return Prefabs[value.Remove(value.IndexOf('/'))].transform.Find(value.Substring(value.IndexOf('/') + 1)).GetComponent(type);
            if (typeof(Component).IsAssignableFrom(type))
                return Prefabs[value].GetComponent(type);
            if (type.IsArray)
            {
                string[] parts = value.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++)
                    array.SetValue(Convert(type.GetElementType(), parts[i]), i);
                return array;
            }
            if (type.GetField("m_prefab")?.FieldType == typeof(GameObject))
            {
                object entry = Activator.CreateInstance(type);
                type.GetField("m_prefab").SetValue(entry, Prefabs[value]);
                return entry;
            }
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static class GameHost
    {
        /// <summary>
        /// By default output goes to the process's standard output, not to the in-game console.
        /// </summary>
        public static Action<string> Output = s => System.Console.Out.WriteLine(s);
        public static GameObject Main;

        private static T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            if (parent)
                go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        private static T Make<T>(string name, Action<T> fill) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T c = go.AddComponent<T>();
            fill(c);
            go.SetActive(true);
            return c;
        }

        // The main menu as the game shows it before a world loads: a menu list with the "Mods" button first;
        // "Start game" calls startGame.
        public static void StartMenu(UnityEngine.Events.UnityAction startGame = null)
        {
            VanillaContent.Load();
            Make<FejdStartup>("_FejdStartup", f =>
            {
                f.m_menuList = new GameObject("MenuList", typeof(RectTransform));
                f.m_menuList.transform.SetParent(f.transform, false);
                f.m_menuButtons = new[] { "Mods", "Start game", "Settings", "Exit" }.Select(label =>
                {
                    var go = new GameObject(label, typeof(RectTransform));
                    go.transform.SetParent(f.m_menuList.transform, false);
                    var text = new GameObject("Text", typeof(RectTransform));
                    text.transform.SetParent(go.transform, false);
                    text.AddComponent<TextMeshProUGUI>().text = label;
                    var button = go.AddComponent<UnityEngine.UI.Button>();
                    if (label == "Start game" && startGame != null)
                        button.onClick.AddListener(startGame);
                    return button;
                }).ToArray();
                // The menu's own copy of the object database (FejdStartup.SetupObjectDB), unless a world holds one.
                if (!ObjectDB.instance)
                    FillObjectDB(f.gameObject.AddComponent<ObjectDB>());
            });
        }

        private static void FillObjectDB(ObjectDB db)
        {
            db.m_items.AddRange(VanillaContent.Items);
            db.m_recipes.AddRange(VanillaContent.Recipes);
            db.m_StatusEffects.AddRange(VanillaContent.StatusEffects);
        }

        private static UnityEngine.UI.Button LabelledButton(string label, Transform parent, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Make<TextMeshProUGUI>("Text", go.transform).text = label;
            var button = go.AddComponent<UnityEngine.UI.Button>();
            button.onClick.AddListener(onClick);
            return button;
        }

        public static void StartWorld()
        {
            if (FejdStartup.instance)
                Object.DestroyImmediate(FejdStartup.instance.gameObject);
            VanillaContent.Load();
            Main = new GameObject("_GameMain");
            // The seed is fixed, so every world built here generates the same terrain.
            new WorldGenerator(20240601);
            Make<ZNet>("_ZNet");
            Make<ZNetScene>("_ZNetScene", s =>
            {
                s.m_prefabs.AddRange(VanillaContent.NetPrefabs);
                s.m_nonNetViewPrefabs.AddRange(VanillaContent.OtherPrefabs);
            });
            Make<ObjectDB>("_ObjectDB", FillObjectDB);
            Make<ZoneSystem>("_ZoneSystem", z => z.m_locations.AddRange(VanillaContent.Locations));
            Make<ClutterSystem>("_ClutterSystem", c => c.m_clutter.AddRange(VanillaContent.Clutter));
            Make<EnvMan>("_EnvMan", e => e.m_environments.AddRange(VanillaContent.Environments));
            Make<SpawnSystem>("_ZoneCtrl", s =>
            {
                SpawnSystemList list = Make<SpawnSystemList>("VanillaSpawns", s.transform);
                list.m_spawners.AddRange(VanillaContent.Spawns);
                s.m_spawnLists.Add(list);
            });
            Make<Game>("_Game", Main.transform);
            Make<MusicMan>("_MusicMan", Main.transform);
            Make<MaterialMan>("_MaterialMan", Main.transform);
            Camera camera = Make<Camera>("_GameCamera", Main.transform);
            camera.gameObject.AddComponent<GameCamera>().m_skyCamera = Make<Camera>("SkyCamera", camera.transform);

            Transform gui = new GameObject("GUI").transform;
            gui.SetParent(Main.transform, false);
            Make<Console>("Console", gui);
            Make<Chat>("Chat", gui);
            Make<MessageHud>("MessageHud", gui);
            Make<TextInput>("TextInput", gui);
            Make<Minimap>("Minimap", gui);
            Make<DamageText>("DamageText", gui);
            Make<StoreGui>("Store", gui);
            Make<Hud>("Hud", h =>
            {
                h.transform.SetParent(gui, false);
                h.m_rootObject = new GameObject("hudroot", typeof(RectTransform));
                h.m_rootObject.transform.SetParent(h.transform, false);
                h.m_hoverName = Make<TextMeshProUGUI>("HoverName", h.m_rootObject.transform);
                h.m_buildHud = new GameObject("BuildHud", typeof(RectTransform));
                h.m_buildHud.transform.SetParent(h.m_rootObject.transform, false);
                h.m_buildSelection = Make<TextMeshProUGUI>("SelectedPiece", h.m_buildHud.transform);
                h.m_pieceDescription = Make<TextMeshProUGUI>("Requirements", h.m_buildHud.transform);
                h.m_buildHud.SetActive(false);
                h.m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
                h.m_pieceSelectionWindow.transform.SetParent(h.m_rootObject.transform, false);
                h.m_pieceListRoot = (RectTransform)new GameObject("PieceList", typeof(RectTransform)).transform;
                h.m_pieceListRoot.SetParent(h.m_pieceSelectionWindow.transform, false);
                h.m_pieceHoverName = Make<TextMeshProUGUI>("PieceName", h.m_pieceSelectionWindow.transform);
                h.m_pieceSelectionWindow.SetActive(false);
                h.m_statusEffectListRoot = (RectTransform)new GameObject("StatusEffects", typeof(RectTransform)).transform;
                h.m_statusEffectListRoot.SetParent(h.m_rootObject.transform, false);
                Make<HotkeyBar>("HotKeyBar", h.m_rootObject.transform);
            });
            Make<Menu>("Menu", m =>
            {
                m.transform.SetParent(gui, false);
                m.m_root = new GameObject("Menu", typeof(RectTransform)).transform;
                m.m_root.SetParent(m.transform, false);
                m.m_root.gameObject.SetActive(false);
            });
            Make<InventoryGui>("InventoryGui", g =>
            {
                g.transform.SetParent(gui, false);
                g.m_inventoryRoot = (RectTransform)new GameObject("root", typeof(RectTransform)).transform;
                g.m_inventoryRoot.SetParent(g.transform, false);
                g.m_inventoryRoot.gameObject.SetActive(false);
                g.m_container = (RectTransform)new GameObject("Container", typeof(RectTransform)).transform;
                g.m_container.SetParent(g.m_inventoryRoot, false);
                g.m_playerGrid = Make<InventoryGrid>("PlayerGrid", g.m_inventoryRoot);
                g.m_containerGrid = Make<InventoryGrid>("ContainerGrid", g.m_container);
                foreach (InventoryGrid grid in new[] { g.m_playerGrid, g.m_containerGrid })
                {
                    grid.m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
                    grid.m_gridRoot.SetParent(grid.transform, false);
                }
                var repair = new GameObject("RepairButton", typeof(RectTransform));
                repair.transform.SetParent(g.m_inventoryRoot, false);
                g.m_repairButton = repair.AddComponent<UnityEngine.UI.Button>();
                repair.AddComponent<UITooltip>().m_topic = "$inventory_repairbutton";
                g.m_repairButtonGlow = new GameObject("Glow", typeof(RectTransform));
                g.m_repairButtonGlow.transform.SetParent(g.m_repairButton.transform, false);
                g.m_recipeListRoot = (RectTransform)new GameObject("RecipeList", typeof(RectTransform)).transform;
                g.m_recipeListRoot.SetParent(g.m_inventoryRoot, false);
                g.m_tabCraft = LabelledButton("Crafting", g.m_inventoryRoot, g.OnTabCraftPressed);
                g.m_tabCraft.interactable = false;
                g.m_tabUpgrade = LabelledButton("Upgrading", g.m_inventoryRoot, g.OnTabUpgradePressed);
                g.m_craftButton = LabelledButton("Craft", g.m_inventoryRoot, g.OnCraftPressed);
            });

            // The land's terrain collider: the world is flat at its ground height out to the ocean.
            BoxCollider ground = Make<BoxCollider>("Terrain", Main.transform);
            ground.gameObject.layer = LayerMask.NameToLayer("terrain");
            // A single 20000-unit box gives every point the same ground height, unlike the game's
            // per-zone heightmap terrain.
            ground.size = new Vector3(20000f, 2f, 20000f);
            ground.center = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero) - 1f, 0f);
        }

        public static void Type(string line)
        {
            try
            {
                Console.instance.InputText(line);
            }
            catch (Exception e)
            {
                // Console commands run through reflection and can fail inside a
                // TargetInvocationException, so the inner exception is reported instead when one
                // exists.
                Output?.Invoke((e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).ToString());
            }
        }
    }
}
