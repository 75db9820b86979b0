// Stand-in for the game's own classes (the global namespace): the player, the network, the scene's
// prefabs, the map, the build hammer, the input and the GUI singletons the plug-in reads. Each holds
// its state in fields; the methods the plug-in patches are NoInlining so no caller inlines past a patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Character : MonoBehaviour { }

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : Character
{
    public enum PlacementStatus { Valid, Invalid }
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName;
    public bool m_dead, m_teleporting, m_inCutscene;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8;
    public int m_removeRayMask;
    // The ghost's pose and status follow the player's aim: the host sets them.
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public PieceTable m_buildPieces;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public void Message(MessageHud.MessageType type, string msg) => StandIn.Host.Show("[Message:" + type + "] " + msg);

    /// <summary>
    /// This returns false only for death, teleport or cutscene. The game's Player.TakeInput also
    /// returns false while the console, menu, inventory, map or text dialog hold the input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !IsTeleporting() && !InCutscene();

    /// <summary>
    /// Does nothing here, so TryPlacePiece judges the ghost exactly as it was last set. The game's
    /// version recomputes the ghost's pose and status on each call.
    /// </summary>
    public void UpdatePlacementGhost(bool flashGuardStone) { }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable(m_knownRecipes, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        return PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        Instantiate(piece.gameObject, pos, rot).SetActive(true);
        return true;
    }

    /// <summary>
    /// Destroys the piece outright and drops nothing. The game's RemovePiece also drops the piece's
    /// resources and removes it through the network scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Transform eye = GameCamera.instance.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50, m_removeRayMask, QueryTriggerInteraction.Ignore)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved || Vector3.Distance(m_eye.position, hit.point) > m_maxPlaceDistance) return false;
        Destroy(piece.gameObject);
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => m_character && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void Update() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool visible { get; private set; }
    public static void Show() => visible = true;
    public static void Hide() => visible = false;
}

// Keys and mouse buttons held or pressed this frame, the game's named buttons and the mouse movement:
// the host fills them from the player's input.
public static class ZInput
{
    internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
    internal static readonly HashSet<string> buttons = new HashSet<string>(), buttonsDown = new HashSet<string>(), buttonsUp = new HashSet<string>();
    internal static Vector2 mouseDelta;

    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => pressed.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => buttons.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => buttonsDown.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => buttonsUp.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => mouseDelta;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID, m_peerID;
    public double m_netTime;
    void Awake() => instance = this;
    void Update() => m_netTime += Time.unscaledDeltaTime;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
    public static long GetUID() => instance ? instance.m_peerID : 0;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

// What is sent is kept in m_sent; Deliver hands another peer's message to the handler registered for it.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly List<(long Target, string Method, object[] Parameters)> m_sent = new List<(long, string, object[])>();
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (sender, parameters) => handler(sender, (T)parameters[0]);
    /// <summary>
    /// Only records the call, so no handler runs, even when the target is the local peer or
    /// everybody. In the game, a routed RPC is also handled locally in those cases.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => m_sent.Add((targetPeerID, methodName, parameters));
    public bool Deliver(long sender, string methodName, params object[] parameters)
    {
        if (!handlers.TryGetValue(methodName, out var handler)) return false;
        handler(sender, parameters);
        return true;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_height;
    /// <summary>
    /// Every point gives the same height, whereas the game works out the height from the world seed
    /// and the position.
    /// </summary>
    public float GetHeight(float wx, float wy) => m_height;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30;
    void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    void Awake() => instance = this;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public PieceTable m_buildPieces; }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    [Flags] public enum UsageTagFlags { None = 0, MultiPlacement = 1, NoInfo = 2 }
    public class Requirement { }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true, m_groundPiece, m_groundOnly, m_clipGround, m_clipEverything, m_noClipping, m_noInWater, m_notOnWood,
        m_canBeRemoved = true, m_canRotate = true, m_allowedInDungeons, m_allowedInDeepSnow, m_noVines;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_comfort;
}

public class PieceTable : MonoBehaviour
{
    public readonly List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>
    /// Keeps the enabled pieces whose name the player knows, in one flat list. The game's version
    /// checks the player's requirements and sorts the pieces into a list per category.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipes, Player player) =>
        m_availablePieces = m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>()).Where(p => p && p.m_enabled && knownRecipes.Contains(p.m_name)).ToList();
}

public enum DestructibleType { None, Default, Tree, Character }
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}
public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage;
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}

// The large map: a pointer over m_mapImageLarge maps linearly onto m_worldSize metres of world X/Z.
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Ping }
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge;
    public float m_worldSize = 24000, m_pinRadius = 64;
    public bool m_dragging;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() => instance = this;
    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
    float PinInteractRadius => m_pinRadius;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var ui = new GameObject("pin", typeof(RectTransform), typeof(Image));
        ui.transform.SetParent(m_mapImageLarge.transform, false);
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_uiElement = (RectTransform)ui.transform, m_iconElement = ui.GetComponent<Image>() };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin) && pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
    }

    /// <summary>
    /// Treats the large map image as the whole world, with no zoom or pan. The game's version maps
    /// the pointer through the map image's current view rectangle.
    /// </summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Rect r = m_mapImageLarge.rectTransform.ScreenRect();
        return new Vector3(((mousePos.x - r.x) / r.width - .5f) * m_worldSize, 0, ((mousePos.y - r.y) / r.height - .5f) * m_worldSize);
    }
    Vector3 Cursor => ScreenToWorldPoint(Mouse.current.position.ReadValue());
    public PinData GetClosestPinToCursor()
    {
        Vector3 at = Cursor;
        float Distance(PinData p) => new Vector2(p.m_pos.x - at.x, p.m_pos.z - at.z).magnitude;
        return m_pins.Where(p => p.m_save && Distance(p) < PinInteractRadius).OrderBy(Distance).FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown() => m_dragging = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp() => m_dragging = false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => AddPin(Cursor, PinType.Icon0, "", true, false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick() => AddPin(Cursor, PinType.Ping, "", false, false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null) RemovePin(pin);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_playerName;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// The text dialog: RequestText shows it for a receiver; OnEnter hands the entered text to it.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public string m_topic;
    TextReceiver m_queuedSign;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_panel.activeInHierarchy;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }
    public void OnEnter()
    {
        m_panel.SetActive(false);
        m_queuedSign?.SetText(m_inputField.text);
        m_queuedSign = null;
    }
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}
public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}
public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}
public static class UnifiedPopup
{
    public static bool m_visible;
    public static bool WasVisibleThisFrame() => m_visible;
}
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}
