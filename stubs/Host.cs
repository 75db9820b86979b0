// The host's part, which the game, the engine and BepInEx do for a real player: start a world with the
// game's singletons, prefabs, player and ground; load a plug-in as BepInEx does; run frames; the
// player's keys, buttons and pointer; what the player is shown, printed and kept in Lines.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        public static readonly List<string> Lines = new List<string>();
        static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        public const float GroundHeight = 40;

        public static void Show(string line)
        {
            Lines.Add(line);
            System.Console.WriteLine(line);
        }

        static GameObject Make(string name, Transform parent = null, params Type[] types)
        {
            var made = new GameObject(name, types);
            made.transform.SetParent(parent, false);
            return made;
        }

        // A placeholder prefab: a blank unit cube with a build piece and its icon.
        static GameObject Prefab(Transform holder, string name, string pieceName, Mesh mesh, Material material, Sprite icon)
        {
            GameObject prefab = Make(name, holder);
            prefab.layer = LayerMask.NameToLayer("piece");
            prefab.AddComponent<BoxCollider>();
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = pieceName;
            piece.m_icon = icon;
            GameObject model = Make("model", prefab.transform, typeof(MeshFilter), typeof(MeshRenderer));
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            model.GetComponent<MeshRenderer>().sharedMaterial = material;
            return prefab;
        }

        public static Player StartWorld(long world = 1001, long playerId = 7, string playerName = "Tester")
        {
            GameObject prefabs = Make("_Prefabs");
            prefabs.SetActive(false);
            var mesh = new Mesh { name = "placeholder cube" };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f)).ToArray();
            mesh.RecalculateBounds();
            var material = new Material(Shader.Find("Standard")) { name = "placeholder" };
            Sprite icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));

            ZNetScene scene = Make("_ZNetScene").AddComponent<ZNetScene>();
            GameObject workbench = Prefab(prefabs.transform, "piece_workbench", "$piece_workbench", mesh, material, icon);
            scene.m_prefabs.AddRange(new[] { Prefab(prefabs.transform, "guard_stone", "$piece_guardstone", mesh, material, icon),
                Prefab(prefabs.transform, "bonfire", "$piece_bonfire", mesh, material, icon), workbench });
            GameObject hammer = Make("Hammer", prefabs.transform);
            PieceTable table = hammer.AddComponent<PieceTable>();
            table.m_pieces.Add(workbench);
            hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            Make("_ObjectDB").AddComponent<ObjectDB>().m_items.Add(hammer);

            ZNet net = Make("_ZNet").AddComponent<ZNet>();
            net.m_worldUID = world;
            net.m_peerID = 5000 + playerId;
            net.m_netTime = 2000;
            ZRoutedRpc.instance = new ZRoutedRpc();
            WorldGenerator.instance = new WorldGenerator { m_height = GroundHeight };
            Make("_ZoneSystem").AddComponent<ZoneSystem>();
            Make("_EnvMan").AddComponent<EnvMan>();
            Make("_EventSystem", null, typeof(EventSystem));

            Minimap map = Make("_Minimap").AddComponent<Minimap>();
            var large = (RectTransform)Make("map_large", map.transform, typeof(RectTransform), typeof(RawImage)).transform;
            large.anchorMin = Vector2.zero; large.anchorMax = new Vector2(1, 1); large.sizeDelta = Vector2.zero;
            map.m_mapImageLarge = large.GetComponent<RawImage>();

            InventoryGui inventory = Make("_InventoryGui").AddComponent<InventoryGui>();
            inventory.m_playerName = Make("player name", inventory.transform, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            inventory.m_playerName.font = new TMP_FontAsset { name = "game font" };
            TextInput input = Make("_TextInput").AddComponent<TextInput>();
            input.m_panel = Make("panel", input.transform);
            input.m_panel.SetActive(false);
            input.m_inputField = Make("field", input.m_panel.transform, typeof(RectTransform)).AddComponent<TMP_InputField>();

            GameObject ground = Make("terrain");
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = new Vector3(0, GroundHeight, 0);
            BoxCollider surface = ground.AddComponent<BoxCollider>();
            surface.size = new Vector3(2000, 10, 2000);
            surface.center = new Vector3(0, -5, 0);

            GameObject body = Make("Player");
            body.transform.position = new Vector3(0, GroundHeight, 0);
            Player player = body.AddComponent<Player>();
            player.m_playerID = playerId;
            player.m_playerName = playerName;
            player.m_eye = Make("eye", body.transform).transform;
            player.m_eye.localPosition = new Vector3(0, 1.8f, 0);
            player.m_removeRayMask = LayerMask.GetMask("Default", "piece", "static_solid", "terrain");
            player.m_placementGhost = Make("placement ghost");
            player.m_buildPieces = table;
            player.m_knownRecipes.Add("$piece_workbench");
            body.AddComponent<PlayerController>();
            Player.m_localPlayer = player;

            GameObject camera = Make("_GameCamera");
            camera.transform.position = player.m_eye.position;
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            return player;
        }

        /// <summary>Leaves the world: every object but those kept across scenes goes, with the network.</summary>
        public static void EndWorld()
        {
            foreach (GameObject g in GameObject.All.Where(g => g.transform.parent == null && !g.keep).ToArray()) Object.Destroy(g);
            ZRoutedRpc.instance = null;
            WorldGenerator.instance = null;
        }

        /// <summary>Quits the game: every object goes, the plug-ins' own among them, and the input and dialogs are cleared.</summary>
        public static void Quit()
        {
            EndWorld();
            foreach (GameObject g in GameObject.All.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(g);
            ZInput.held.Clear(); ZInput.buttons.Clear(); ZInput.mouseDelta = Vector2.zero; tapped.Clear();
            Console.m_visible = Menu.m_visible = StoreGui.m_visible = UnifiedPopup.m_visible = false;
            Lines.Clear();
        }

        /// <summary>As BepInEx does: its manager object, kept across scenes, gets the plug-in, and Awake runs.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }

        /// <summary>One frame: time advances, then Update runs on each enabled MonoBehaviour of an active object.</summary>
        public static void Frame(float deltaTime = 1 / 60f)
        {
            // Unity keeps Time.unscaledDeltaTime, unscaledTime and frameCount read-only and
            // advances them itself. Here the host sets them before each frame's Updates.
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            // Only Update is sent. Unity also calls LateUpdate on each behaviour once every Update
            // of the frame has run.
            foreach (GameObject g in GameObject.All.ToArray())
                foreach (MonoBehaviour m in g.Components.OfType<MonoBehaviour>())
                    if (m && m.enabled && g.activeInHierarchy)
                    {
                        try { m.Send("Update"); }
                        catch (System.Reflection.TargetInvocationException e) { Show("[Exception] " + e.InnerException); }
                    }
            ZInput.pressed.Clear(); ZInput.buttonsDown.Clear(); ZInput.buttonsUp.Clear();
            foreach (KeyCode key in tapped) ZInput.held.Remove(key);
            tapped.Clear();
        }

        public static void Run(float seconds, float deltaTime = 1 / 60f)
        {
            for (float t = 0; t < seconds; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>The keys go down together on the next frame and are let go after it.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) { ZInput.held.Add(key); ZInput.pressed.Add(key); tapped.Add(key); }
        }
        public static void Hold(KeyCode key) { if (ZInput.held.Add(key)) ZInput.pressed.Add(key); }
        public static void Release(KeyCode key) => ZInput.held.Remove(key);
        public static void HoldButton(string name) { if (ZInput.buttons.Add(name)) ZInput.buttonsDown.Add(name); }
        public static void ReleaseButton(string name) { if (ZInput.buttons.Remove(name)) ZInput.buttonsUp.Add(name); }
        public static Vector2 MouseDelta { set => ZInput.mouseDelta = value; }
        public static Vector2 Pointer
        {
            get => Mouse.current.position.ReadValue();
            // Unity's Input System has no setter on a control's value. There, a new pointer
            // position arrives through a queued input event or InputState.Change.
            set => Mouse.current.position.value = value;
        }
    }
}
