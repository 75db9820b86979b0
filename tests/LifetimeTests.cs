using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using StandIn;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class LifetimeTests
    {
        /// <summary>
        /// Assumes exactly one visual entry exists and fails otherwise.
        /// </summary>
        static BeaconEntry Entry(Plugin plugin) => plugin.Visuals.Entries.Values.Single();

        [Fact]
        public void RealTimeAndGameTimeBeaconsGoWithinAQuarterSecondOfTheirDeadline()
        {
            // The placement below uses the default clock, so this short value gives a real-time
            // deadline a few tenths ahead.
            Plugin plugin = Game.Start("[Lifetime]\nDefaultValue = 0.3\n");
            Game.MapPlace(5, 5);
            BeaconEntry entry = Entry(plugin);
            Assert.True(entry.Root);
            // Real-time deadlines follow the wall clock, not the host's simulated frames, so the
            // thread really sleeps until 20 ms past the record's deadline before a quarter-second
            // run checks that it has gone.
            Thread.Sleep(TimeSpan.FromSeconds(plugin.Local[0].Expires - BeaconRules.NowUtc).Add(TimeSpan.FromMilliseconds(20)));
            Host.Run(.25f);
            Assert.Empty(plugin.Local);
            Assert.Empty(Minimap.instance.m_pins);
            // A destroyed Unity object converts to false, so this confirms that the beacon's
            // visual root was torn down along with its pin.
            Assert.False(entry.Root);

            plugin = Game.Start("[Lifetime]\nDefaultClock = GameTime\nDefaultValue = 2\n");
            // With a 600-second day and a value of 2, the deadline sits 1200 of net time after
            // placement. After 1190 the beacon stays, and the next 10 reach the deadline, which
            // counts as expired.
            EnvMan.instance.m_dayLengthSec = 600;
            Game.MapPlace(5, 5);
            ZNet.instance.m_netTime += 1190;
            Host.Run(.25f);
            Assert.Single(plugin.Local);
            ZNet.instance.m_netTime += 10;
            Host.Run(.25f);
            Assert.Empty(plugin.Local);

            plugin = Game.Start("[Lifetime]\nDefaultClock = Permanent\nDefaultValue = 0.01\n");
            Game.MapPlace(5, 5);
            // Neither a huge game-time jump nor real time passing may expire a permanent beacon,
            // even with a tiny value.
            ZNet.instance.m_netTime += 1e7;
            Thread.Sleep(20);
            Host.Run(.25f);
            Assert.Single(plugin.Local);
        }

        [Fact]
        public void PrivateBeaconsAreSavedPerWorldAndCharacterAndLoadedOnEntering()
        {
            Plugin plugin = Game.Start();
            Game.MapPlace(1, 1);
            // Only the first, private beacon belongs in the save. The public one placed next
            // triggers a second save, which leaves a .bak copy of the first.
            plugin.Visibility = Visibility.Public;
            Game.MapPlace(2, 2);
            Assert.True(File.Exists(Game.SavePath + ".bak"));
            Snapshot saved = BeaconCodec.Decode(File.ReadAllText(Game.SavePath));
            Assert.Equal(plugin.Local[0].Id, saved.Records.Single().Id);

            // Another character or another world reads a different save file, so nothing loads.
            plugin = Game.Start(player: 8);
            Assert.Empty(plugin.Local);
            plugin = Game.Start(world: 2002);
            Assert.Empty(plugin.Local);

            // The same config folder, as the same game install has; an expired record is left out.
            string expired = BeaconCodec.Encode(new Snapshot { World = 1001, Owner = "", Records = saved.Records.Concat(new[] { Expired() }).ToList() });
            // Start normally makes a fresh temp folder. Passing the previous folder and writing
            // the save in the before hook puts the file in place before the plug-in loads.
            plugin = Game.Start(folder: BepInEx.Paths.ConfigPath, before: () => Game.WriteSave(expired));
            Assert.Equal(saved.Records.Single().Id, plugin.Local.Single().Id);
            Assert.True(Game.Shown("saved private markers=1"));
        }

        static BeaconRecord Expired()
        {
            BeaconRecord r = RulesTests.Record();
            r.Clock = LifetimeClock.RealTime;
            r.Expires = BeaconRules.NowUtc - 1;
            return r;
        }

        [Fact]
        public void AnUnreadableOrOtherWorldSaveIsCopiedAsideWithAWarning()
        {
            // One input is not a snapshot at all; the other is a well-formed snapshot for another
            // world. Both must be treated as unreadable.
            foreach (string content in new[] { "not a snapshot", BeaconCodec.Encode(new Snapshot { World = 2002, Owner = "" }) })
            {
                // Each Start gets a fresh folder, so exactly one aside copy is expected per pass.
                Plugin plugin = Game.Start(before: () => Game.WriteSave(content));
                Assert.True(plugin.Active);
                Assert.Empty(plugin.Local);
                Assert.True(Game.Shown("[Warning:The Fifth Beacon] Unreadable marker data preserved for diagnosis"));
                string copy = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Game.SavePath), "*.unreadable-*"));
                Assert.Equal(content, File.ReadAllText(copy));
            }
        }

        [Fact]
        public void ExpiryIsInclusiveAndDeadlinesFollowTheirClock()
        {
            BeaconRecord r = RulesTests.Record();
            r.Clock = LifetimeClock.RealTime; r.Expires = 100;
            // The second argument is the real-time reading and the third the game-time reading.
            // Each clock is checked only against its own reading, and equality already counts as
            // expired.
            Assert.False(BeaconRules.Expired(r, 99.9, 500));
            Assert.True(BeaconRules.Expired(r, 100, 0));
            r.Clock = LifetimeClock.GameTime;
            Assert.False(BeaconRules.Expired(r, 500, 99.9));
            Assert.True(BeaconRules.Expired(r, 0, 100));
            r.Clock = LifetimeClock.Permanent;
            Assert.False(BeaconRules.Expired(r, 1e12, 1e12));

            // Arguments are the clock, the value, the real-time now, the game-time now and the day
            // length. Real time gives 100 + 30 = 130. Game time gives 7 + 2 × 600 = 1207.
            Assert.Equal(130, BeaconRules.Deadline(LifetimeClock.RealTime, 30, 100, 7, 600));
            Assert.Equal(1207, BeaconRules.Deadline(LifetimeClock.GameTime, 2, 100, 7, 600));
            // Permanent ignores the value and the day length entirely and returns 0, even for NaN
            // and a zero-length day.
            Assert.Equal(0, BeaconRules.Deadline(LifetimeClock.Permanent, double.NaN, 100, 7, 0));
            // For game time, a value that is not positive and finite, or a day length that is zero
            // or NaN, is rejected.
            foreach (var (value, day) in new[] { (0.0, 600.0), (-1, 600), (double.NaN, 600), (double.PositiveInfinity, 600), (1, 0), (1, double.NaN) })
                Assert.Throws<ArgumentException>(() => BeaconRules.Deadline(LifetimeClock.GameTime, value, 100, 7, day));
        }

        [Fact]
        public void SettingsAreClampedAndALighthouseStartsPermanentOnlyWhenSet()
        {
            Plugin plugin = Game.Start("[Placement]\nMaximumBeacons = 50\n[Lifetime]\nDefaultClock = GameTime\nDefaultValue = 0\n");
            // A limit of 50 is clamped down to 20, and a lifetime of 0 is raised to 0.01.
            Assert.Equal(20, plugin.Maximum.Value);
            Assert.Equal(0.01, plugin.DefaultLifetime.Value);
            plugin.SelectKind(BeaconKind.Lighthouse);
            Assert.Equal(LifetimeClock.Permanent, plugin.Clock);
            // Leaving the lighthouse restores the game-time clock and the lifetime that were in
            // effect before.
            plugin.SelectKind(BeaconKind.Signal);
            Assert.Equal((LifetimeClock.GameTime, 0.01), (plugin.Clock, plugin.Lifetime));

            plugin = Game.Start("[Lifetime]\nLighthouseDefaultsToPermanent = false\n");
            plugin.Lifetime = 30;
            plugin.SelectKind(BeaconKind.Lighthouse);
            // With the permanent default off, the lighthouse keeps the real-time clock, but its
            // lifetime becomes 300 instead of the 30 set just before.
            Assert.Equal((LifetimeClock.RealTime, 300.0), (plugin.Clock, plugin.Lifetime));
        }
    }
}
