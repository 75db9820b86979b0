/*
 * These tests cover every way a beacon gets placed: Alt+middle-click on the large map, Alt+F8
 * along the camera's aim, and the hammer's two build pieces. They check the resulting position,
 * height, kind and flags, and the refusals for points outside the world, aims with no surface,
 * open menus, quick repeats, dungeon heights and the beacon limit. The last test checks that every
 * beacon gets a map pin while only the nearest ones get rendered beams.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class PlacementTests
    {
        [Fact]
        public void AltMiddleClickOnTheLargeMapPlacesOnTheSurfaceOrWater()
        {
            Plugin plugin = Game.Start();
            // The map click is driven by hand here, pressing keys and then calling the map's
            // middle-click handler, instead of going through Game.MapPlace.
            Game.PointAtMap(120, -240);
            Host.Press(KeyCode.LeftAlt, KeyCode.Mouse2);
            Minimap.instance.OnMapMiddleClick();
            Host.Frame();
            BeaconRecord placed = Assert.Single(plugin.Local);
            Assert.True(Game.Shown("Fifth Beacon: Private beacon placed."));
            Assert.Equal(120, placed.X, 0);
            Assert.Equal(-240, placed.Z, 0);
            // Beacons sit 0.04 above the hit surface.
            Assert.Equal(Host.GroundHeight + .04f, placed.Y, 3);
            Assert.True(placed.MapPlaced);
            // The map's own ping pin must not be added alongside the beacon.
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Ping);

            // Off the ground collider, the terrain height is used, never below the water.
            WorldGenerator.instance.m_height = 10;
            // Waits past the minimum gap between placements, because a second placement 0.3 s
            // later is refused in QuickRepeatsAndDungeonHeightsAreRefused.
            Host.Run(.6f);
            Game.MapPlace(5000, 0);
            Assert.Equal(ZoneSystem.instance.m_waterLevel + .04f, plugin.Local.Last().Y, 3);

            // This point lies outside the world, so it is refused and the count stays at the two
            // earlier beacons.
            Game.MapPlace(11000, 0);
            Assert.True(Game.Shown("Choose a point inside the world."));
            Assert.Equal(2, plugin.Local.Count);
        }

        [Fact]
        public void MapPlacementOffPlacesNothing()
        {
            Plugin plugin = Game.Start("[Placement]\nAllowMapPlacement = false\n");
            Game.MapPlace(100, 100);
            Assert.Empty(plugin.Local);
        }

        [Fact]
        public void AltF8PlacesWhereTheCameraAimsWithinAHundredMetres()
        {
            Plugin plugin = Game.Start();
            // A 45° pitch with yaw 90 sends the ray toward positive X, and it lands about 1.8
            // along X on the ground.
            Game.AimPlace(pitch: 45, yaw: 90);
            BeaconRecord placed = Assert.Single(plugin.Local);
            Assert.Equal(1.8f, placed.X, 2);
            Assert.Equal(Host.GroundHeight, placed.Y, 2);
            Assert.False(placed.MapPlaced);

            // A negative pitch aims upward, so the ray finds no surface within 100 m and nothing
            // is placed.
            Game.AimPlace(pitch: -30);
            Assert.True(Game.Shown("Aim at a surface within 100 metres."));

            // An open inventory, the large map and the plug-in's own window each block Alt+F8.
            // Only the first placement in this test may succeed.
            InventoryGui.instance.m_visible = true;
            Game.AimPlace();
            InventoryGui.instance.m_visible = false;
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            Game.AimPlace();
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            plugin.Window.Open = true;
            Game.AimPlace();
            Assert.Single(plugin.Local);
        }

        [Fact]
        public void HammerOffersBothBeaconsAndPlacesThemWithoutBuildingNatively()
        {
            Plugin plugin = Game.Start();
            Player player = Player.m_localPlayer;
            List<string> offered = player.m_buildPieces.m_availablePieces.Select(p => p.m_name).ToList();
            Assert.Contains("The Fifth Beacon", offered);
            Assert.Contains("Fifth Harbour Beacon", offered);
            Piece signal = BeaconBuild.Pieces[0].GetComponent<Piece>(), harbour = BeaconBuild.Pieces[1].GetComponent<Piece>();

            player.m_placementGhost.transform.position = new Vector3(5, 40, 6);
            player.m_placementGhost.transform.rotation = Quaternion.Euler(0, 90, 0);
            // TryPlacePiece reports false for a beacon piece, yet a record is made from the
            // ghost's X, Z and yaw, so the game never builds the piece itself.
            Assert.False(player.TryPlacePiece(signal));
            BeaconRecord placed = Assert.Single(plugin.Local);
            Assert.Equal((BeaconKind.Signal, 5f, 6f), (placed.Kind, placed.X, placed.Z));
            Assert.Equal(90, placed.Yaw, 2);

            Host.Run(.6f);
            // Forcing an invalid placement status makes the beacon piece refuse with a hint
            // instead of placing.
            player.m_placementStatus = Player.PlacementStatus.Invalid;
            player.TryPlacePiece(signal);
            Assert.True(Game.Shown("Choose a valid outdoor placement, or use the map."));

            // The harbour piece maps to the Lighthouse kind. It starts permanent because the
            // lighthouse-permanent setting is left at its default here.
            player.PlacePiece(harbour, new Vector3(-8, 41, 3), Quaternion.identity);
            Assert.Equal(BeaconKind.Lighthouse, plugin.Local.Last().Kind);
            Assert.Equal(LifetimeClock.Permanent, plugin.Local.Last().Clock);
            // No clone of either beacon prefab exists in the scene, which shows the native build
            // was skipped.
            Assert.Null(GameObject.Find("TY_FifthBeaconSignal(Clone)"));
            Assert.Null(GameObject.Find("TY_FifthBeaconLighthouse(Clone)"));

            player.m_placementStatus = Player.PlacementStatus.Valid;
            // An ordinary piece still builds natively, so the interception applies only to the
            // beacon pieces.
            Assert.True(player.TryPlacePiece(player.m_buildPieces.m_availablePieces.First(p => p.m_name == "$piece_workbench")));
            Assert.NotNull(GameObject.Find("piece_workbench(Clone)"));
        }

        [Fact]
        public void ShiftF8CyclesTheNextColour()
        {
            Plugin plugin = Game.Start();
            // The default colour is 4 (the pin colour checked in the visuals test), so two presses
            // wrap it to 0 and then 1. Each press announces the new colour, and neither opens the
            // window.
            Game.Press(KeyCode.LeftShift, KeyCode.F8);
            Game.Press(KeyCode.LeftShift, KeyCode.F8);
            Assert.True(Game.Shown("Fifth Beacon: Next colour: Fire"));
            Assert.True(Game.Shown("Fifth Beacon: Next colour: Water"));
            Assert.False(plugin.Window.Open);
            Game.AimPlace();
            Assert.Equal(1, plugin.Local.Single().Colour);
        }

        [Fact]
        public void TheLimitReplacesTheOldestOrRejects()
        {
            Plugin plugin = Game.Start("[Placement]\nMaximumBeacons = 2\n");
            // Beacons are placed at X = 0, 10 and 20 with a limit of 2. The default replaces the
            // oldest (0), while Reject keeps 0 and 10 and refuses 20.
            for (int i = 0; i < 3; i++) Game.MapPlace(10 * i, 0);
            Assert.Equal(new[] { 10f, 20f }, plugin.Local.Select(r => (float)System.Math.Round(r.X)));

            plugin = Game.Start("[Placement]\nMaximumBeacons = 2\nAtLimit = Reject\n");
            for (int i = 0; i < 3; i++) Game.MapPlace(10 * i, 0);
            Assert.Equal(new[] { 0f, 10f }, plugin.Local.Select(r => (float)System.Math.Round(r.X)));
            Assert.True(Game.Shown("Beacon limit reached (2). Remove a marker first."));
        }

        [Fact]
        public void QuickRepeatsAndDungeonHeightsAreRefused()
        {
            Plugin plugin = Game.Start();
            Game.PointAtMap(10, 10);
            Game.Press(KeyCode.LeftAlt, KeyCode.Mouse2);
            // Only 0.3 s separates the two placements, too soon for the second one, which is
            // dropped.
            Host.Run(.3f);
            Game.Press(KeyCode.LeftAlt, KeyCode.Mouse2);
            Assert.Single(plugin.Local);

            Host.Run(.6f);
            // Height 4500 is treated as a dungeon interior and refused even through the build
            // path.
            Player.m_localPlayer.PlacePiece(BeaconBuild.Pieces[0].GetComponent<Piece>(), new Vector3(0, 4500, 0), Quaternion.identity);
            Assert.True(Game.Shown("Outdoor beacons cannot be placed in dungeon interiors."));
            Assert.Single(plugin.Local);
        }

        [Fact]
        public void EveryBeaconGetsAPinAndTheNearestInRangeGetBeams()
        {
            // Only one beacon may be rendered with beams. The others keep their pins but get no
            // visual root.
            Plugin plugin = Game.Start("[Visuals]\nMaximumRenderedBeacons = 1\n");
            Game.MapPlace(3, 4);
            plugin.Label = "Camp";
            Game.MapPlace(30, 40);
            plugin.Label = "Harbour";
            plugin.SelectKind(BeaconKind.Lighthouse);
            Game.MapPlace(900, 0);
            Host.Run(.3f);

            // The unlabelled beacon at (3, 4) is 5 away and the "Camp" beacon at (30, 40) is 50
            // away, so only the first gets the single rendered slot. The lighthouse at 900 is not
            // rendered.
            BeaconEntry near = plugin.Visuals.Entries.Values.Single(e => e.Record.Label == ""), far = plugin.Visuals.Entries.Values.Single(e => e.Record.Label == "Camp");
            BeaconEntry outOfRange = plugin.Visuals.Entries.Values.Single(e => e.Record.Kind == BeaconKind.Lighthouse);
            Assert.Equal(3, Minimap.instance.m_pins.Count);
            // An empty label becomes a single space as the pin name.
            Assert.Equal(new[] { " ", "Camp" }, new[] { near.Pin.m_name, far.Pin.m_name });
            Assert.Equal(BeaconVisuals.Colours[4], near.Pin.m_iconElement.color);
            Assert.True(near.Root);
            Assert.Equal(Host.GroundHeight + .04f, near.Root.transform.position.y, 3);
            Assert.True(near.Core && near.Halo && near.Tube && near.Hum);
            Assert.Equal(3, near.Rings.Length);
            Assert.Equal(4, near.Elements.Length);
            Assert.False(far.Root);
            Assert.False(outOfRange.Root);

            // Hiding the nearest beacon frees the rendered slot for the next nearest. All three
            // pins stay on the map.
            plugin.Hidden.Add(near.Key);
            Host.Run(.3f);
            Assert.False(near.Root);
            Assert.True(far.Root);
            Assert.Equal(3, Minimap.instance.m_pins.Count);
        }
    }
}
