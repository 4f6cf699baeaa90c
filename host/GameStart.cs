using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CyriBex.Core;
using CyriBex.Equipment;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace CyriBex.Host
{
    /// <summary>
    /// The host's part, step by step: BepInEx loads the plug-ins, the game builds its item database, prefab table and
    /// network session, spawns the local player and runs frames. The program and the tests call the same steps.
    /// </summary>
    public static class GameStart
    {
        /// <summary>The plug-ins the loader finds, in no particular order; it orders them by their dependencies.</summary>
        public static readonly Type[] PluginTypes = { typeof(EquipmentPlugin), typeof(CorePlugin) };

        private static readonly List<string> _warnings = new List<string>();
        private static readonly List<GameObject> _scene = new List<GameObject>();
        private static ManualLogSource _loaderLog;

        public static GameObject Manager { get; private set; }
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static IReadOnlyList<string> Warnings => _warnings;

        /// <summary>BepInEx's part: config folder, log capture, the manager object and the plug-ins in dependency order.</summary>
        public static void LoadPlugins(string workDir, params Type[] plugins)
        {
            Paths.ConfigPath = Path.Combine(workDir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.LogMessageReceived += OnLog;
            Application.logMessageReceived += OnUnityLog;
            _loaderLog = Logger.CreateLogSource("BepInEx");
            Manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(Manager);
            foreach (Type type in Order(plugins.Length > 0 ? plugins : PluginTypes))
            {
                _loaderLog.LogInfo("Loading [" + Meta(type).Name + " " + Meta(type).Version + "]");
                Plugins.Add((BaseUnityPlugin)Manager.AddComponent(type));
            }
        }

        private static BepInPlugin Meta(Type type) => type.GetCustomAttribute<BepInPlugin>();

        /// <summary>Hard dependencies must be present and go first; present soft dependencies go first too.</summary>
        private static List<Type> Order(IEnumerable<Type> types)
        {
            var pending = types.ToList();
            var order = new List<Type>();
            bool Pending(string guid) => pending.Any(t => Meta(t).GUID == guid);
            List<string> Absent(Type type) => type.GetCustomAttributes<BepInDependency>()
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Pending(d.DependencyGUID)
                    && !order.Any(t => Meta(t).GUID == d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            while (pending.Count > 0)
            {
                Type missing = pending.FirstOrDefault(t => Absent(t).Count > 0);
                if (missing != null)
                {
                    _loaderLog.LogError("Could not load [" + Meta(missing).Name + "] because it has missing dependencies: "
                        + string.Join(", ", Absent(missing)));
                    pending.Remove(missing);
                    continue;
                }
                Type ready = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => !Pending(d.DependencyGUID)));
                if (ready == null)
                {
                    foreach (Type t in pending)
                        _loaderLog.LogError("Could not load [" + Meta(t).Name + "]: its dependencies form a cycle");
                    break;
                }
                pending.Remove(ready);
                order.Add(ready);
            }
            return order;
        }

        private static void OnLog(object sender, LogEventArgs e)
        {
            if ((e.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) != 0)
                _warnings.Add(e.ToString());
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Log)
                _warnings.Add("[" + type + " : Unity Log] " + condition);
        }

        /// <summary>
        /// The game's part: the session on this machine (ZNet as server, which makes ZDOMan and ZRoutedRpc), so that the
        /// prefab table and item database that follow (ZNetScene.Awake, then ObjectDB.Awake) wake in a game session as
        /// they do when a world loads (not as in the main menu), the world (one biome), environment, HUD,
        /// inventory window with the player's grid, map, the main camera, and Game with the player prefab. Each
        /// component is added to an inactive object, given its data, and woken by activation, as a scene loads.
        /// </summary>
        public static void StartGame()
        {
            Scene<ZNet>("_ZNet", net => net.m_isServer = true);
            Scene<ZNetScene>("_NetScene", GamePrefabs.Fill);
            Scene<ObjectDB>("_ObjectDB", GamePrefabs.Fill);
            new WorldGenerator(Heightmap.Biome.Meadows);
            Scene<ZoneSystem>("_ZoneSystem", zone => { });
            Scene<EnvMan>("_EnvMan", env => { });
            Scene<Hud>("_Hud", hud => { });
            Scene<MessageHud>("_MessageHud", hud => { });
            Scene<InventoryGui>("_InventoryGui", gui =>
            {
                // The player's grid; its cell prefab (kept out of the scene) is a slot with an icon, a worn mark and a tooltip.
                var prefabs = new GameObject("_InventoryGuiPrefabs");
                prefabs.SetActive(false);
                _scene.Add(prefabs);
                var cell = new GameObject("InventoryElement", typeof(RectTransform), typeof(InventoryElement), typeof(UITooltip));
                cell.transform.SetParent(prefabs.transform, false);
                var grid = new GameObject("PlayerGrid", typeof(RectTransform));
                grid.transform.SetParent(gui.transform, false);
                gui.m_playerGrid = grid.AddComponent<InventoryGrid>();
                gui.m_playerGrid.m_elementPrefab = cell;
            });
            Scene<Minimap>("_Minimap", map => { });
            Scene<GameCamera>("_GameCamera", camera =>
            {
                camera.gameObject.tag = "MainCamera";
                camera.gameObject.AddComponent<Camera>();
            });
            Scene<Game>("_Game", game => game.m_playerPrefab = GamePrefabs.Get("Player"));
        }

        private static T Scene<T>(string name, Action<T> setup) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup(component);
            _scene.Add(go);
            go.SetActive(true);
            return component;
        }

        /// <summary>Instantiates the player prefab, makes it the local player and runs OnSpawned.</summary>
        public static Player SpawnPlayer()
        {
            GameObject go = Object.Instantiate(Game.instance.m_playerPrefab, Vector3.zero, Quaternion.identity);
            _scene.Add(go);
            Player player = go.GetComponent<Player>();
            Player.m_localPlayer = player;
            player.OnSpawned();
            return player;
        }

        /// <summary>Runs frames through the Unity stand-in's frame driver.</summary>
        public static void RunFrames(int count, float dt = 1f / 60f) => Frames.Step(dt, count);

        /// <summary>
        /// The modules the plug-in starts, in its start order, with whether each is on. The list is read from the
        /// module types the plug-in's Init names; TranspileGuard says which of them are off.
        /// </summary>
        public static List<(Type Module, bool On)> Modules() =>
            PatchProcessor.ReadMethodBody(AccessTools.Method(typeof(EquipmentPlugin), "Init"))
                .Where(op => op.Key == OpCodes.Ldtoken && op.Value is Type)
                .Select(op => (Type)op.Value).Distinct()
                .Select(module => (module, !TranspileGuard.Off(module))).ToList();

        public static List<GameObject> Items() => ObjectDB.instance == null ? new List<GameObject>()
            : ObjectDB.instance.m_items.Where(item => item != null && item.name.StartsWith("MW_", StringComparison.Ordinal)).ToList();

        public static List<Recipe> Recipes() => ObjectDB.instance == null ? new List<Recipe>()
            : ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null
                && r.m_item.gameObject.name.StartsWith("MW_", StringComparison.Ordinal)).ToList();

        /// <summary>What loaded: plug-ins, modules on and off, MW_ items and recipes, warnings.</summary>
        public static string Report()
        {
            var text = new StringBuilder();
            text.AppendLine("Plug-ins: " + string.Join(", ", Plugins.Where(p => p != null).Select(p => p.Info.ToString())));
            var modules = Modules();
            text.AppendLine("Modules on (" + modules.Count(m => m.On) + "): " + string.Join(", ", modules.Where(m => m.On).Select(m => m.Module.Name)));
            text.AppendLine("Modules off (" + modules.Count(m => !m.On) + "): " + string.Join(", ", modules.Where(m => !m.On).Select(m => m.Module.Name)));
            var items = Items();
            text.AppendLine("Items (" + items.Count + "): " + string.Join(", ", items.Select(i => i.name)));
            var recipes = Recipes();
            text.AppendLine("Recipes (" + recipes.Count + "): " + string.Join(", ", recipes.Select(r => r.m_item.gameObject.name)));
            text.AppendLine("Warnings (" + _warnings.Count + "):");
            foreach (string warning in _warnings)
                text.AppendLine("  " + warning);
            return text.ToString();
        }

        /// <summary>Destroys the plug-ins and the game's objects and clears the loader's state, so a start can run again.</summary>
        public static void Teardown()
        {
            if (Manager != null)
                Object.Destroy(Manager);
            for (int i = _scene.Count - 1; i >= 0; i--)
                if (_scene[i] != null)
                    Object.Destroy(_scene[i]);
            _scene.Clear();
            Plugins.Clear();
            Manager = null;
            Player.m_localPlayer = null;
            Chainloader.PluginInfos.Clear();
            Logger.Sources.Clear();
            Logger.LogMessageReceived -= OnLog;
            Application.logMessageReceived -= OnUnityLog;
            _warnings.Clear();
        }
    }
}
