/*
 * These tests cover the plug-in's life in a game session. Loading binds the settings, applies a
 * one-time migration of the signal defaults, patches and logs. A character change, a world exit
 * and a new world each end the current session, saving and announcing it, before the next one
 * loads its own saved markers.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using StandIn;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LoadBindsSettingsMigratesOldSignalDefaultsOncePatchesAndLogs()
        {
            // The old signal values 500 and 3000 are replaced once by 2500 and 12000. The config
            // file then records the migration flag and gains the default shortcut entries.
            Plugin plugin = Game.Start("[Visuals]\nSignalHeight = 500\nSignalRange = 3000\n");
            string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg"));
            Assert.Equal(2500f, plugin.SignalHeight.Value);
            Assert.Equal(12000f, plugin.SignalRange.Value);
            Assert.Contains("CrossMapDefaultsApplied = true", config);
            Assert.Contains("SignalHeight = 2500", config);
            Assert.Contains("WindowShortcut = F8", config);
            Assert.Contains("MapShortcut = Mouse2 + LeftAlt", config);
            Assert.True(Game.Shown("The Fifth Beacon 0.1.6 test build: "));
            Assert.True(Harmony.HasAnyPatches(Plugin.Id));

            // Once migrated, an old value set again by the user stays.
            plugin = Game.Start("[Migration]\nCrossMapDefaultsApplied = true\n[Visuals]\nSignalHeight = 500\nSignalRange = 3000\n");
            Assert.Equal(500f, plugin.SignalHeight.Value);
            Assert.Equal(3000f, plugin.SignalRange.Value);
        }

        [Fact]
        public void AnotherCharacterOrWorldEndsTheSessionBeforeTheNextStarts()
        {
            Plugin plugin = Game.Start();
            Assert.True(plugin.Active);
            Assert.True(Game.Shown("Beacon session ready; world=1001, saved private markers=0"));
            // Deliver returns true here, so a hello for this world is answered.
            Assert.True(ZRoutedRpc.instance.Deliver(9, Game.Hello, "1001"));
            // Both beacon pieces are registered in the build table once the session is ready.
            Assert.Equal(2, BeaconBuild.Table.m_pieces.Count(p => p.name.StartsWith("TY_FifthBeacon")));
            Game.AimPlace();
            Assert.Single(plugin.Local);

            Player.m_localPlayer.m_playerID = 8;
            Host.Frame();
            // On a character change, the last snapshot sent is a farewell with no records and an
            // empty owner. The private beacon is saved and dropped from memory before the new
            // character's session begins.
            Snapshot farewell = Game.LastSent();
            Assert.Empty(farewell.Records);
            Assert.Equal("", farewell.Owner);
            Assert.True(File.Exists(Game.SavePath));
            Assert.Empty(plugin.Local);
            Assert.Equal(8, plugin.CharacterId);

            Player.m_localPlayer.m_playerID = 7;
            // Switching back to the first character reloads its one saved marker.
            Host.Frame();
            Assert.True(Game.Shown("Beacon session ready; world=1001, saved private markers=1"));

            // Leaving the world makes the plug-in inactive and empties its beacons. A new world
            // starts a new session with its own, empty save.
            Host.EndWorld();
            Host.Frame();
            Assert.False(plugin.Active);
            Assert.Empty(plugin.Local);
            Host.StartWorld(2002, 7);
            Host.Frame();
            Assert.True(Game.Shown("Beacon session ready; world=2002, saved private markers=0"));
        }
    }
}
