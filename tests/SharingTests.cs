/*
 * These tests cover sharing between players over routed RPCs. Public beacons are broadcast and
 * resent, and hellos get answers. Peers' snapshots are shown until they go silent or send an empty
 * one, and each sender's messages are rate-gapped and capped. Removal happens by pin, hammer or
 * hit, and by request between peers. The tests also cover pin selection and renaming, and how
 * failures at start or during a frame disable the plug-in and remove its patches. Public and Peer
 * build the records and encoded snapshots that a peer would send.
 */
using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class SharingTests
    {
        /// <summary>
        /// Builds a valid public record at (x, 40, 4), removable by others only when asked.
        /// </summary>
        internal static BeaconRecord Public(float x = 3, bool allowRemoval = false)
        {
            BeaconRecord r = RulesTests.Record(visibility: Visibility.Public);
            r.X = x; r.Y = 40; r.Z = 4; r.AllowRemoval = allowRemoval;
            return r;
        }

        /// <summary>
        /// Encodes a snapshot as a peer named "Ann" would send it, for the given revision and
        /// world.
        /// </summary>
        static string Peer(long revision, long world = 1001, params BeaconRecord[] records) =>
            BeaconCodec.Encode(new Snapshot { World = world, Revision = revision, Owner = "Ann", Records = records.ToList() });

        [Fact]
        public void PublicBeaconsAreBroadcastAndHelloIsAnswered()
        {
            Plugin plugin = Game.Start();
            plugin.Visibility = Visibility.Public;
            Game.MapPlace(1, 1);
            Assert.Equal(plugin.Local[0].Id, Game.LastSent().Records.Single().Id);
            // Target 0 on the last message sent. The same target, 9, is used for a reply to one
            // peer.
            Assert.Equal(0, ZRoutedRpc.instance.m_sent.Last().Target);
            int sent = Game.Sent(Game.Snapshot);
            Host.Run(30, .1f);
            // Over 30 simulated seconds at 0.1 s steps, the snapshot is resent 3 or 4 more times.
            Assert.InRange(Game.Sent(Game.Snapshot) - sent, 3, 4);
            Assert.Equal("1001", ZRoutedRpc.instance.m_sent.Last(s => s.Method == Game.Hello).Parameters[0]);

            sent = Game.Sent(Game.Snapshot);
            ZRoutedRpc.instance.Deliver(9, Game.Hello, "2002");
            // A hello for another world is ignored and one for this world gets exactly one
            // snapshot back.
            ZRoutedRpc.instance.Deliver(10, Game.Hello, "1001");
            Assert.Equal(sent + 1, Game.Sent(Game.Snapshot));
        }

        [Fact]
        public void APeersSnapshotShowsItsPublicBeaconsUntilSilenceOrFarewell()
        {
            Plugin plugin = Game.Start();
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(5, 1001, Public()));
            Host.Run(.3f);
            BeaconEntry entry = plugin.Visuals.Entries.Values.Single();
            // The entry keeps both the owner's name from the snapshot and the sending peer's id.
            Assert.Equal(("Ann", 9L), (entry.OwnerName, entry.Owner));
            Assert.True(entry.Root);
            Assert.Single(Minimap.instance.m_pins);

            // An older revision and an undecodable payload both leave the peer's beacon in place.
            // The bad payload is only logged at debug level.
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(4));
            Host.Run(.15f);
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, "AAAA");
            Host.Run(.3f);
            Assert.Single(plugin.Visuals.Entries);
            Assert.True(Game.Shown("[Debug  :The Fifth Beacon] Ignored invalid beacon snapshot"));
            // A newer revision with no records removes the peer's beacons, acting as a farewell.
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(6));
            Host.Run(.3f);
            Assert.Empty(plugin.Visuals.Entries);

            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(7, 1001, Public()));
            // After about 45 seconds with nothing more from the peer, its beacons are dropped.
            Host.Run(45.3f, .1f);
            Assert.Empty(plugin.Visuals.Entries);

            plugin = Game.Start("[Sharing]\nReceivePublicBeacons = false\n");
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(5, 1001, Public()));
            Host.Run(.3f);
            // With receiving turned off, even a valid snapshot registers no peer.
            Assert.Empty(plugin.Remote.Peers);
        }

        [Fact]
        public void IncomingMessagesKeepTheirGapPerSender()
        {
            Game.Start();
            int Answers(params long[] senders)
            {
                int sent = Game.Sent(Game.Snapshot);
                foreach (long sender in senders) ZRoutedRpc.instance.Deliver(sender, Game.Hello, "1001");
                return Game.Sent(Game.Snapshot) - sent;
            }
            // The repeat from sender 9, sender 0 and the local player's own id are all unanswered,
            // so four deliveries give one answer. After a 2.1 s wait, sender 9 is heard again.
            Assert.Equal(1, Answers(9, 9, 0, ZNet.GetUID()));
            Host.Run(2.1f);
            Assert.Equal(1, Answers(9));

            // 256 sender keys at most: later senders are refused, known ones still heard.
            for (long sender = 100; sender < 355; sender++) ZRoutedRpc.instance.Deliver(sender, Game.Snapshot, Peer(1));
            Assert.Equal(0, Answers(355));
            Host.Run(2.1f);
            Assert.Equal(1, Answers(355, 9));
        }

        [Fact]
        public void OwnBeaconsGoByPinHammerOrHitAndPeersOnlyWhereTheOwnerAllows()
        {
            Plugin plugin = Game.Start("[Sharing]\nAllowWeaponDestruction = true\n");
            Game.MapPlace(0, 3);
            Game.PointAtMap(0, 3);
            // Removing the pin under the pointer removes the beacon.
            Minimap.instance.RemovePinUnderPointer();
            Assert.Empty(plugin.Local);
            Assert.True(Game.Shown("Fifth Beacon: Beacon removed."));

            Minimap.instance.m_mode = Minimap.MapMode.Small;
            Game.MapPlace(0, 3);
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            Host.Run(.3f);
            GameCamera.instance.transform.rotation = Quaternion.Euler(16, 0, 0);
            // With the camera looking at the beacon, the hammer's remove reports false because no
            // native piece is removed, but the beacon is gone.
            Assert.False(Player.m_localPlayer.RemovePiece());
            Assert.Empty(plugin.Local);

            Game.MapPlace(0, 3);
            Host.Run(.3f);
            BeaconHitTarget target = plugin.Visuals.Entries.Values.Single().Root.GetComponent<BeaconHitTarget>();
            // A hit with zero damage does nothing. A damaging hit from the local player removes
            // the beacon, since weapon destruction is enabled in this config.
            target.Damage(new HitData { m_attacker = Player.m_localPlayer, m_damage = 0 });
            Assert.Single(plugin.Local);
            target.Damage(new HitData { m_attacker = Player.m_localPlayer, m_damage = 5 });
            Assert.Empty(plugin.Local);

            BeaconRecord allowed = Public(allowRemoval: true), kept = Public(6);
            ZRoutedRpc.instance.Deliver(9, Game.Snapshot, Peer(1, 1001, allowed, kept));
            // A peer's beacon without AllowRemoval can only be hidden locally. One that allows it
            // sends "world|id" to its owner, here 9, instead of removing it here.
            plugin.Remove(9, kept.Id);
            Assert.True(Game.Shown("Only its owner can remove this beacon. You can hide it locally."));
            plugin.Remove(9, allowed.Id);
            Assert.Equal((9L, Game.RemoveRequest, "1001|" + allowed.Id), (ZRoutedRpc.instance.m_sent.Last().Target, ZRoutedRpc.instance.m_sent.Last().Method, (string)ZRoutedRpc.instance.m_sent.Last().Parameters[0]));
            Assert.True(Game.Shown("Removal requested from the owner."));
        }

        [Fact]
        public void APeersRequestRemovesOnlyOurPublicBeaconThatAllowsIt()
        {
            Plugin plugin = Game.Start("[Sharing]\nAllowOthersToRemoveNewBeacons = true\n");
            Game.MapPlace(1, 1);
            plugin.Visibility = Visibility.Public;
            Game.MapPlace(2, 2);
            BeaconRecord own = plugin.Local[0], shared = plugin.Local[1];
            // Neither a request for a private beacon nor one naming another world removes
            // anything.
            foreach (string request in new[] { "1001|" + own.Id, "2002|" + shared.Id })
            {
                ZRoutedRpc.instance.Deliver(9, Game.RemoveRequest, request);
                Host.Run(.6f);
            }
            Assert.Equal(2, plugin.Local.Count);
            // A request for the public beacon in this world removes it.
            // AllowOthersToRemoveNewBeacons gave it AllowRemoval when it was placed.
            ZRoutedRpc.instance.Deliver(9, Game.RemoveRequest, "1001|" + shared.Id);
            Assert.Equal(own, plugin.Local.Single());
        }

        [Fact]
        public void BeaconPinsSelectOnClickAndRenameOnDoubleClick()
        {
            // The map shortcut is moved to Alt+left click, so a plain left click is free to select
            // pins.
            Plugin plugin = Game.Start("[Controls]\nMapShortcut = Mouse0 + LeftAlt\n");
            plugin.Visibility = Visibility.Public;
            plugin.Place(new Vector3(50, 40, 50), false, 0);
            Host.Run(.6f);
            plugin.Place(new Vector3(-50, 40, 50), false, 0);
            Host.Run(.3f);
            Game.PointAtMap(50, 50);
            Minimap.instance.OnMapLeftClick();
            // The selection key is 0 followed by a slash and the local record's id.
            Assert.Equal("0/" + plugin.Local[0].Id, plugin.Selected);

            // While Alt is held, a left click over another pin leaves the selection unchanged.
            Host.Hold(KeyCode.LeftAlt);
            Game.PointAtMap(-50, 50);
            Minimap.instance.OnMapLeftClick();
            Assert.Equal("0/" + plugin.Local[0].Id, plugin.Selected);
            Host.Release(KeyCode.LeftAlt);

            plugin.Window.Open = true;
            // A double click acts on the pin under the pointer, here the second beacon. It closes
            // the window and opens the game's text input for the new label.
            Minimap.instance.OnMapDblClick();
            Assert.False(plugin.Window.Open);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.m_inputField.text = "North <gate>";
            TextInput.instance.OnEnter();
            // The entered label is cleaned of angle brackets, then saved, broadcast and shown on
            // the pin, without adding a pin.
            Assert.Equal("North gate", plugin.Local[1].Label);
            Assert.Equal("North gate", Game.LastSent().Records[1].Label);
            Host.Run(.3f);
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "North gate");
            Assert.Equal(2, Minimap.instance.m_pins.Count);
        }

        [Fact]
        public void ASessionThatCantStartDisablesThePlugin()
        {
            // Removing the first network prefab before load makes the session fail to start. The
            // plug-in then shows a notice, disables itself and removes its patches.
            Plugin plugin = Game.Start(before: () => ZNetScene.instance.m_prefabs.RemoveAt(0));
            Assert.True(Game.Shown("Fifth Beacon: Could not start; see BepInEx log."));
            Assert.False(plugin.enabled || plugin.Active);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        }

        [Fact]
        public void AnErrorInAFrameDisablesThePluginAndItsPatches()
        {
            // With the build menu off, the session starts anyway. The first placement then throws
            // inside a frame, which disables the plug-in and removes its patches.
            Plugin plugin = Game.Start("[Placement]\nAllowBuildMenu = false\n", before: () => ZNetScene.instance.m_prefabs.RemoveAt(0));
            Assert.True(plugin.Active);
            Game.MapPlace(5, 5);
            Assert.True(Game.Shown("Fifth Beacon: Disabled after an error; see BepInEx log."));
            Assert.False(plugin.enabled || plugin.Active);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
            // Afterwards a middle click reaches only the unpatched map handler, which leaves a
            // single pin.
            Minimap.instance.OnMapMiddleClick();
            Assert.Single(Minimap.instance.m_pins);
        }
    }
}
