/*
 * Gates game input while the beacon panel or a text field is active, and handles beacon pins on
 * the large map. BeaconInput holds the shared checks: panel state, a short release window after
 * the panel toggles, whether text entry or menus block hotkeys, exact modifier chords, and pin
 * hit-testing against native and beacon pins. The patches apply these checks. While the panel is
 * open, player input and ZInput button queries read as released, mouse look is zeroed and the
 * cursor stays free. Map clicks over the panel or matching the map chord bypass the native map,
 * and clicks on a beacon pin select, relabel or remove it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheFifthBeacon
{
    internal static class BeaconInput
    {
        private static bool releasePending;
        private static float releaseAfter;

        /// <summary>
        /// Each toggle starts a 0.20 s window in unscaled time. For example, a close at t = 10.00
        /// keeps controls captured until at least 10.20, and longer while any attack button is
        /// still held.
        /// </summary>
        internal static void PanelChanged(bool open) { releasePending = true; releaseAfter = Time.unscaledTime + .20f; }

        internal static bool CaptureControls
        {
            get
            {
                if (PanelOpen) return true;
                if (!releasePending) return false;
                // Keeps capturing while the window runs or any of the four attack buttons is held;
                // only then does the flag clear.
                if (Time.unscaledTime < releaseAfter || ZInput.GetButton("Attack") ||
                    ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoyAttack") ||
                    ZInput.GetButton("JoySecondaryAttack")) return true;
                releasePending = false;
                return false;
            }
        }

        internal static Vector3 Pointer =>
            UnityEngine.InputSystem.Mouse.current != null
                ? (Vector3)UnityEngine.InputSystem.Mouse.current.position.ReadValue()
                : Vector3.zero;
        /// <summary>
        /// Returns false only when no text entry was seen this frame or the previous one, no
        /// console, menu, store or focused chat is up, and the local player is alive, not
        /// teleporting and not in a cutscene; any other case blocks.
        /// </summary>
        internal static bool Blocked()
        {
            bool inputVisible = TextInput.IsVisible() || UnifiedPopup.WasVisibleThisFrame();
            TextInput i = TextInput.instance;
            if (i) inputVisible |= (i.m_panel && i.m_panel.activeInHierarchy) ||
                (i.m_inputField && i.m_inputField.isActiveAndEnabled && i.m_inputField.isFocused);
            GameObject selected = UnityEngine.EventSystems.EventSystem.current
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected && selected.activeInHierarchy)
            {
                TMPro.TMP_InputField tmp = selected.GetComponentInParent<TMPro.TMP_InputField>();
                UnityEngine.UI.InputField legacy = selected.GetComponentInParent<UnityEngine.UI.InputField>();
                inputVisible |= (tmp && tmp.isActiveAndEnabled) ||
                    (legacy && legacy.isActiveAndEnabled);
            }
            // For example, text entry seen at frame 100 keeps blocking through frame 101; frame
            // 102 is the first free one.
            if (inputVisible) lastTextFrame = Time.frameCount;
            // Popup dismissal and a clicked name field are handled in later
            // input phases, after mod observers have their current snapshot.
            if (!inputVisible && Time.frameCount > lastTextFrame + 1 && !Console.IsVisible()
                && !Menu.IsVisible() && !StoreGui.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus())
                && Player.m_localPlayer && !Player.m_localPlayer.IsDead()
                && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.InCutscene())
                return false;
            return true;
        }

        /// <summary>
        /// Starts at −2, so frame 0 already passes the frame test before any text entry has been
        /// seen.
        /// </summary>
        private static int lastTextFrame = -2;

        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftCommand, KeyCode.RightCommand
        };

        /// <summary>
        /// Exact match: every required modifier is down, and no other listed modifier is down
        /// except the main key itself. For example, Ctrl+M with Shift also held gives false. A
        /// shortcut with no main key never matches.
        /// </summary>
        internal static bool Chord(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            KeyCode[] required = shortcut.Modifiers.ToArray();
            return required.All(k => ZInput.GetKey(k, true)) &&
                Modifiers.All(k => (k == shortcut.MainKey) || required.Contains(k) || !ZInput.GetKey(k, true));
        }

        /// <summary>
        /// The chord is checked as held, while only the main key must be newly pressed this frame.
        /// </summary>
        internal static bool Down(KeyboardShortcut shortcut) =>
            Chord(shortcut) && ZInput.GetKeyDown(shortcut.MainKey, true);

        private static readonly MethodInfo ScreenPoint = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly MethodInfo ClosestNative =
            AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor");
        private static readonly PropertyInfo PinRadius = AccessTools.Property(typeof(Minimap), "PinInteractRadius");

        internal static bool OverMap()
        {
            Minimap map = Minimap.instance;
            // The null camera is the form Unity uses for screen-space overlay canvases.
            return map && map.m_mode == Minimap.MapMode.Large && map.m_mapImageLarge &&
                RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, Pointer, null);
        }

        internal static bool PanelOpen => Plugin.Instance && Plugin.Instance.Active && Plugin.Instance.Window.Open;

        /// <summary>
        /// The pressed mouse button must equal the map key's main key, and its modifiers must match
        /// exactly.
        /// </summary>
        internal static bool ReservedMapClick(KeyCode key)
        {
            Plugin plugin = Plugin.Instance;
            return plugin && plugin.Active && plugin.MapPlacement.Value && OverMap() && !Blocked() &&
                plugin.MapKey.Value.MainKey == key && Chord(plugin.MapKey.Value);
        }

        internal static BeaconEntry BeaconUnderPointer(Minimap map)
        {
            Plugin plugin = Plugin.Instance;
            if (!plugin || !plugin.Active || !OverMap() || plugin.Window.UnderPointer()) return null;
            // Distances are measured on the X–Z plane between the pointer's world point and each
            // pin.
            Vector3 world = (Vector3)ScreenPoint.Invoke(map, new object[] { Pointer });
            float limit = (float)PinRadius.GetValue(map, null);
            BeaconEntry found = null;
            // If the native lookup returns a pin, the limit becomes that pin's distance, so a
            // beacon wins only when strictly closer. For example, with a native pin at 3, a beacon
            // at 2 is returned and a beacon at 4 is not.
            if (ClosestNative.Invoke(map, null) is Minimap.PinData native)
                limit = new Vector2(native.m_pos.x - world.x, native.m_pos.z - world.z).magnitude;
            foreach (BeaconEntry entry in plugin.Visuals.Entries.Values)
            {
                // Beacons whose pin UI is missing or hidden are skipped, so only pins drawn on the
                // map can be picked.
                if (entry.Pin == null || !entry.Pin.m_uiElement || !entry.Pin.m_uiElement.gameObject.activeInHierarchy) continue;
                float d = new Vector2(entry.Record.X - world.x, entry.Record.Z - world.z).magnitude;
                if (d < limit) { limit = d; found = entry; }
            }
            return found;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ManagerControllerInput
    {
        /// <summary>
        /// Uses CaptureControls rather than PanelOpen, so the character stays frozen through the
        /// release window too.
        /// </summary>
        static void Postfix(Player ___m_character, ref bool __result)
        { if (___m_character == Player.m_localPlayer && BeaconInput.CaptureControls) __result = false; }
    }

    [HarmonyPatch]
    internal static class ManagerActionButtons
    {
        // Native button queries read as released while our panel or a text
        // input is open.
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "GetButtonDown", "GetButton", "GetButtonUp" })
                yield return AccessTools.Method(typeof(ZInput), name, new[] { typeof(string) });
        }
        /// <summary>
        /// Covers the string overloads of all three button queries, so every caller sees released
        /// buttons.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!BeaconInput.PanelOpen && !TextInput.IsVisible()) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class ManagerPlayerInput
    { static void Postfix(Player __instance, ref bool __result) { if (__instance == Player.m_localPlayer && BeaconInput.PanelOpen) __result = false; } }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class ManagerMouse
    {
        /// <summary>
        /// Skips native capture and keeps the cursor unlocked and shown for the panel.
        /// </summary>
        static bool Prefix()
        {
            if (!BeaconInput.PanelOpen) return true;
            ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
    internal static class ManagerLook
    { static void Postfix(ref Vector2 __result) { if (BeaconInput.PanelOpen) __result = Vector2.zero; } }

    // Claim only map clicks over our panel and modified map clicks; ordinary
    // map and pin behaviour remains native.
    [HarmonyPatch]
    internal static class MapPanelInput
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "OnMapLeftDown", "OnMapLeftUp", "OnMapLeftClick",
                "OnMapDblClick", "OnMapMiddleClick", "RemovePinUnderPointer" })
                yield return AccessTools.Method(typeof(Minimap), name);
        }
        /// <summary>
        /// Clicks over the panel are swallowed for all six handlers; otherwise each handler checks
        /// the reservation for its own mouse button: middle, left (also double-click), or right for
        /// pin removal.
        /// </summary>
        static bool Prefix(MethodBase __originalMethod)
        {
            Plugin plugin = Plugin.Instance;
            if (!plugin || !plugin.Active) return true;
            if (plugin.Window.UnderPointer()) return false;
            if (__originalMethod.Name == "OnMapMiddleClick" && BeaconInput.ReservedMapClick(KeyCode.Mouse2)) return false;
            if (__originalMethod.Name.StartsWith("OnMapLeft", System.StringComparison.Ordinal) || __originalMethod.Name == "OnMapDblClick")
                if (BeaconInput.ReservedMapClick(KeyCode.Mouse0)) return false;
            if (__originalMethod.Name == "RemovePinUnderPointer" && BeaconInput.ReservedMapClick(KeyCode.Mouse1)) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    internal static class RemoveBeaconPin
    {
        static bool Prefix(Minimap __instance)
        {
            Plugin plugin = Plugin.Instance;
            if (!plugin || !plugin.Active || plugin.Window.UnderPointer()) return true;
            // A right click that matches the map chord is left to the mod, so no pin is removed.
            if (BeaconInput.ReservedMapClick(KeyCode.Mouse1)) return false;
            BeaconEntry entry = BeaconInput.BeaconUnderPointer(__instance);
            if (entry == null) return true;
            // Removes the beacon instead of running the native pin removal.
            plugin.Remove(entry.Owner, entry.Record.Id);
            return false;
        }
    }

    // Prefix both map click and map double-click handling for our pins only.
    [HarmonyPatch]
    internal static class SelectBeaconPin
    {
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Minimap), "OnMapLeftClick");
            yield return AccessTools.Method(typeof(Minimap), "OnMapDblClick");
        }

        static bool Prefix(Minimap __instance, MethodBase __originalMethod)
        {
            if (BeaconInput.ReservedMapClick(KeyCode.Mouse0)) return false;
            BeaconEntry entry = BeaconInput.BeaconUnderPointer(__instance);
            if (entry == null) return true;
            Plugin.Instance.Selected = entry.Key;
            // A double-click on an entry with owner 0 closes the panel and asks for a label of up
            // to 48 characters; a single click only selects.
            if (__originalMethod.Name == "OnMapDblClick" && entry.Owner == 0L && TextInput.instance)
            {
                Plugin.Instance.Window.Open = false;
                TextInput.instance.RequestText(new BeaconLabelReceiver(entry.Record.Id), "Label", 48);
            }
            return false;
        }
    }
}
