/*
 * Drives the beacon manager window through the Game and Host helpers. Each test starts a game,
 * optionally with config text, then presses keys, clicks controls by their visible text and
 * advances frames with Host.Frame or Host.Run. It then checks the plugin's fields and the UI text
 * that results. The tests cover the choice buttons, list paging and row actions, dragging,
 * automatic closing, the guide line, input capture and shortcut chords.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Passes config unchanged to Game.Start and presses F8 once, so callers begin with the
        /// window open.
        /// </summary>
        static Plugin OpenWindow(string config = null)
        {
            Plugin plugin = Game.Start(config);
            Game.Press(KeyCode.F8);
            return plugin;
        }

        [Fact]
        public void F8OpensTheWindowWhoseButtonsChooseTheNextBeacon()
        {
            Plugin plugin = OpenWindow();
            Assert.True(plugin.Window.Open);
            // This is the summary before any click. Each later click changes one field, and
            // choosing Signal sets the lifetime back to 300 seconds while keeping Public and
            // Water.
            Assert.NotNull(Game.UiText("SIGNAL  |  PRIVATE  |  Fifth Element\nLifetime: 300 seconds"));
            Game.Click("Lighthouse");
            Assert.NotNull(Game.UiText("LIGHTHOUSE  |  PRIVATE  |  Fifth Element\nLifetime: Permanent"));
            Game.Click("Private / public");
            Game.Click("Water");
            Game.Click("1 game day");
            Assert.NotNull(Game.UiText("LIGHTHOUSE  |  PUBLIC  |  Water\nLifetime: 1 game day(s)"));
            Game.Click("30 sec");
            Assert.NotNull(Game.UiText("Lifetime: 30 seconds"));
            Game.Click("Signal");
            Assert.NotNull(Game.UiText("SIGNAL  |  PUBLIC  |  Water\nLifetime: 300 seconds"));

            // Writing the field's text directly is enough to update plugin.Label, which drops the
            // angle brackets: "Camp <one>" becomes "Camp one".
            GameObject.Find("Beacon label").GetComponent<TMP_InputField>().text = "Camp <one>";
            Assert.Equal("Camp one", plugin.Label);
            // The button text carries the current state, so after the click the config value is
            // true and the same button ends in YES.
            Game.Click("Allow other players to remove new public beacons: NO");
            Assert.True(plugin.AllowPeerRemoval.Value);
            Assert.NotNull(Game.UiText("remove new public beacons: YES"));

            Game.Press(KeyCode.F8);
            Assert.False(plugin.Window.Open);
            Game.Press(KeyCode.F8);
            Game.Click("X");
            Assert.False(plugin.Window.Open);
        }

        [Fact]
        public void TheListPagesByFiveAndActsOnTheSelectedRow()
        {
            // The cap of 7 lets all six placed beacons be kept.
            Plugin plugin = Game.Start("[Placement]\nMaximumBeacons = 7\n");
            // Places beacons at x = 0, 10, … 50. The list shows five rows per page, so the six
            // rows span two pages and the 50 m beacon is alone on page 2.
            for (int i = 0; i < 6; i++) Game.MapPlace(10 * i, 0);
            plugin.Window.Open = true;
            Host.Frame();
            Assert.NotNull(Game.UiText("1 / 2"));
            // Paging clamps at both ends: "<" on page 1 and a second ">" on page 2 leave the page
            // unchanged.
            Game.Click("<");
            Assert.NotNull(Game.UiText("1 / 2"));
            Game.Click(">");
            Game.Click(">");
            Assert.NotNull(Game.UiText("2 / 2"));
            Assert.NotNull(Game.UiText("  (50 m)"));
            Assert.Null(Game.UiText("  (40 m)"));

            plugin.Selected = null;
            // A quarter second lets the list rebuild with no selection before its row is clicked.
            Host.Run(.25f);
            Game.Click("  (50 m)");
            BeaconRecord newest = plugin.Local.Last();
            // Selection keys take the form "0/" plus the record Id, and the selected row is drawn
            // with a leading ">".
            Assert.Equal("0/" + newest.Id, plugin.Selected);
            Assert.NotNull(Game.UiText(">   (50 m)"));
            Assert.NotNull(Game.UiText("You | Private | "));
            Game.Click("Make public");
            Assert.Equal(Visibility.Public, newest.Visibility);
            Game.Click("Hide beam");
            Assert.Contains(plugin.Selected, plugin.Hidden);
            Assert.NotNull(Game.UiText("Show beam"));
            Game.Click("Remove");
            Assert.DoesNotContain(newest, plugin.Local);
            Assert.Equal(5, plugin.Local.Count);
            // Five remaining beacons fit on one page, where no "1 / 1" pager text is shown.
            Assert.Null(Game.UiText("1 / 1"));
        }

        [Fact]
        public void TheTitleDragsThePanelOnScreenAndDeathOrMenusCloseIt()
        {
            Plugin plugin = OpenWindow();
            var panel = (RectTransform)GameObject.Find("Beacon manager").transform;
            var drag = GameObject.Find("Drag title").GetComponent<BeaconTitleDrag>();
            drag.OnBeginDrag(new PointerEventData(EventSystem.current) { position = new Vector2(1500, 1000) });
            drag.OnDrag(new PointerEventData(EventSystem.current) { position = new Vector2(1400, 950) });
            // The drag moved (-100, -50), so the panel started at (-460, -90) and ends at (-560,
            // -140).
            Assert.Equal((-560f, -140f), (panel.anchoredPosition.x, panel.anchoredPosition.y));
            // An extreme pointer position is clamped so the panel stays on screen, at
            // (-Screen.width, 0).
            drag.OnDrag(new PointerEventData(EventSystem.current) { position = new Vector2(-9000, 9000) });
            Assert.Equal((-Screen.width, 0f), (panel.anchoredPosition.x, panel.anchoredPosition.y));

            // Each cause is set for only one frame and then cleared. The window must still be
            // closed afterwards, so that single frame is enough to close it.
            foreach (System.Action<bool> cause in new System.Action<bool>[] { d => Player.m_localPlayer.m_dead = d,
                t => Player.m_localPlayer.m_teleporting = t, m => Menu.m_visible = m, c => Console.m_visible = c })
            {
                plugin.Window.Open = true;
                cause(true);
                Host.Frame();
                cause(false);
                Assert.False(plugin.Window.Open);
            }
        }

        [Fact]
        public void TheGuideShowsDistanceAndSideOfTheSelectedBeacon()
        {
            Plugin plugin = Game.Start();
            // A beacon 50 m ahead becomes the selection and drives the guide text, which appears
            // in small map mode.
            Game.MapPlace(0, 50);
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            Host.Run(.25f);
            TMP_Text guide = Game.UiText(" m  |  ");
            Assert.Equal("50 m  |  AHEAD", guide.text);
            Assert.Equal(BeaconVisuals.Colours[4], guide.color);
            // Turning the camera moves the beacon to the reported side: yaw 90 gives LEFT, -90
            // gives RIGHT and 180 gives BEHIND.
            foreach (var (yaw, side) in new[] { (90f, "LEFT"), (-90f, "RIGHT"), (180f, "BEHIND") })
            {
                GameCamera.instance.transform.rotation = Quaternion.Euler(0, yaw, 0);
                Host.Run(.25f);
                Assert.Equal("50 m  |  " + side, guide.text);
            }

            // The guide is hidden in large map mode and also when the selected beacon's beam is
            // hidden.
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            Host.Run(.25f);
            Assert.False(guide.gameObject.activeSelf);
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            plugin.Hidden.Add(plugin.Selected);
            Host.Run(.25f);
            Assert.False(guide.gameObject.activeSelf);
        }

        [Fact]
        public void TheOpenWindowCapturesTheGamesInput()
        {
            Plugin plugin = OpenWindow();
            Host.HoldButton("Jump");
            Host.MouseDelta = new Vector2(3, 4);
            Host.Frame();
            // While the window is open, the held Jump button, the player, the controller and the
            // mouse delta all read as idle, and the cursor is unlocked and visible.
            Assert.False(ZInput.GetButton("Jump") || ZInput.GetButtonDown("Jump"));
            Assert.False(Player.m_localPlayer.TakeInput());
            Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
            Assert.Equal(0f, ZInput.GetMouseDelta().magnitude);
            Assert.Equal((CursorLockMode.None, true), (ZCursor.LockState, ZCursor.visible));

            Game.PointAtMap(0, 0);
            Host.Pointer = new Vector2(1500, 800);
            // A map double-click while the window is open adds no pin.
            Minimap.instance.OnMapDblClick();
            Assert.Empty(Minimap.instance.m_pins);

            // After closing, the controls stay captured for 0.2 s and while an attack button is held.
            Host.HoldButton("Attack");
            plugin.Window.Open = false;
            // Right after closing, the player and button reads work again, while the
            // PlayerController stays blocked as the comment above states.
            Assert.True(Player.m_localPlayer.TakeInput());
            Assert.True(ZInput.GetButton("Jump"));
            Host.Run(.3f);
            Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
            Host.ReleaseButton("Attack");
            Assert.True(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());

            // A session that ends with the window open leaves the new session's input free.
            Game.Press(KeyCode.F8);
            Host.Run(.3f);
            // Changing the player ID starts a new session, which must not inherit the capture from
            // the window left open.
            Player.m_localPlayer.m_playerID = 8;
            Host.Frame();
            Assert.True(plugin.Active);
            Assert.True(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput() && ZInput.GetButton("Jump"));
        }

        [Fact]
        public void ShortcutsNeedTheirExactChordAndNoTextEntry()
        {
            Plugin plugin = Game.Start();
            // F8 with Alt, Shift or Control held does not open the window.
            Game.Press(KeyCode.LeftAlt, KeyCode.F8);
            Game.Press(KeyCode.LeftShift, KeyCode.F8);
            Game.Press(KeyCode.LeftControl, KeyCode.F8);
            Assert.False(plugin.Window.Open);

            // While the game's text input is active, F8 is ignored. OnEnter plus a frame closes
            // that input before the next check.
            TextInput.instance.RequestText(new BeaconLabelReceiver("none"), "Label", 48);
            Game.Press(KeyCode.F8);
            Assert.False(plugin.Window.Open);
            TextInput.instance.OnEnter();
            Host.Frame();

            plugin.Window.Open = true;
            // With the label field focused, F8 is treated as typing and does not close the window.
            GameObject.Find("Beacon label").GetComponent<TMP_InputField>().ActivateInputField();
            Game.Press(KeyCode.F8);
            Assert.True(plugin.Window.Open);
        }
    }
}
