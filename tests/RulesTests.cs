/*
 * These tests check the pure rules under the plug-in: adding to a capped list, field validation,
 * label cleaning, the binary snapshot codec's round trip and refusals, and the registry of peers'
 * public snapshots, with its revision, silence and sender caps. No game session is started. Record
 * builds a minimal valid record that the other test classes reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The defaults form a valid permanent private record with an empty label and a
        /// 32-hex-digit id. The id is random on each call, so two records never share one.
        /// </summary>
        internal static BeaconRecord Record(double created = 1, Visibility visibility = Visibility.Private) => new BeaconRecord
        {
            Id = Guid.NewGuid().ToString("N"), Label = "", Created = created, Visibility = visibility, Clock = LifetimeClock.Permanent
        };

        [Fact]
        public void AddClampsTheLimitReplacesTheOldestRejectsAndRefusesDuplicates()
        {
            var list = new List<BeaconRecord>();
            // A limit of 0 is clamped to 1, so the second add replaces the first and only Created
            // 6 remains.
            Assert.True(BeaconRules.Add(list, Record(5), 0, LimitBehaviour.ReplaceOldest));
            Assert.True(BeaconRules.Add(list, Record(6), 0, LimitBehaviour.ReplaceOldest));
            Assert.Equal(6, list.Single().Created);
            // A negative limit is also clamped to 1, and with the list full, Reject refuses.
            Assert.False(BeaconRules.Add(list, Record(7), -3, LimitBehaviour.Reject));

            list.Clear();
            // A limit of 99 is clamped to 20. After 25 adds the five oldest (Created 0–4) have
            // been replaced, leaving 5 through 24 in order.
            for (int i = 0; i < 25; i++) BeaconRules.Add(list, Record(i), 99, LimitBehaviour.ReplaceOldest);
            Assert.Equal(Enumerable.Range(5, 20), list.Select(r => (int)r.Created));

            // A copy keeps the id, so it is refused as a duplicate even though the list is not
            // full.
            Assert.False(BeaconRules.Add(list, list[0].Copy(), 99, LimitBehaviour.ReplaceOldest));
            BeaconRecord bad = Record();
            bad.Colour = BeaconRules.ColourCount;
            Assert.False(BeaconRules.Add(new List<BeaconRecord>(), bad, 5, LimitBehaviour.ReplaceOldest));
        }

        [Fact]
        public void ValidChecksEachFieldAtItsEdge()
        {
            Assert.True(BeaconRules.Valid(Record()));
            var edges = new Action<BeaconRecord>[]
            {
                r => r.Id = Guid.NewGuid().ToString("D"), r => r.Label = null, r => r.Label = new string('a', 49), r => r.Label = "a<b",
                r => r.Label = "a\nb", r => r.X = 20001, r => r.Z = -20001, r => r.Y = -1001, r => r.Y = 5001, r => r.Yaw = float.NaN,
                r => r.Kind = (BeaconKind)2, r => r.Visibility = (Visibility)2, r => r.Clock = (LifetimeClock)3, r => r.Expires = -1,
                r => r.Created = double.PositiveInfinity, r => r.Colour = -1, r => r.Colour = 5,
            };
            foreach (var edge in edges)
            {
                BeaconRecord r = Record();
                edge(r);
                Assert.False(BeaconRules.Valid(r));
            }
            BeaconRecord limits = Record();
            // The matching inner edges (a 48-character label, ±20000, 5000 and colour 4) all pass.
            limits.Label = new string('a', 48); limits.X = 20000; limits.Y = 5000; limits.Z = -20000; limits.Colour = 4;
            Assert.True(BeaconRules.Valid(limits));
        }

        [Fact]
        public void CleanLabelDropsWhatValidRefusesAndCutsTo48()
        {
            Assert.Equal("", BeaconRules.CleanLabel(null));
            // Angle brackets and control characters are removed rather than replaced, and anything
            // past 48 characters is cut.
            Assert.Equal("abc", BeaconRules.CleanLabel("a<b>c"));
            Assert.Equal("ab", BeaconRules.CleanLabel("a\tb\n"));
            Assert.Equal(new string('x', 48), BeaconRules.CleanLabel(new string('x', 60)));
        }
    

        static Snapshot Snap(long world, long revision, params BeaconRecord[] records) =>
            new Snapshot { World = world, Revision = revision, Owner = "Ann", Records = records.ToList() };

        [Fact]
        public void CodecRoundTripsAndRefusesMalformedPackets()
        {
            BeaconRecord a = SharingTests.Public(allowRemoval: true);
            a.Label = "Gate"; a.Yaw = 90; a.Clock = LifetimeClock.GameTime; a.Expires = 1234.5; a.Colour = 3; a.MapPlaced = true;
            // Every field, including the snapshot header, must survive encode then decode
            // unchanged.
            Snapshot back = BeaconCodec.Decode(BeaconCodec.Encode(Snap(1001, 7, a)));
            Assert.Equal((1001L, 7L, "Ann"), (back.World, back.Revision, back.Owner));
            BeaconRecord b = back.Records.Single();
            Assert.Equal((a.Id, a.Label, a.X, a.Y, a.Z, a.Yaw, a.Kind, a.Visibility, a.Clock, a.Expires, a.Created, a.Colour, a.AllowRemoval, a.MapPlaced),
                (b.Id, b.Label, b.X, b.Y, b.Z, b.Yaw, b.Kind, b.Visibility, b.Clock, b.Expires, b.Created, b.Colour, b.AllowRemoval, b.MapPlaced));

            // Encoding refuses more than 20 records or any invalid record, throwing the same
            // exception type that decoding uses.
            Assert.Throws<InvalidDataException>(() => BeaconCodec.Encode(Snap(1, 1, Enumerable.Range(0, 21).Select(_ => Record()).ToArray())));
            BeaconRecord invalid = Record();
            invalid.Colour = 9;
            Assert.Throws<InvalidDataException>(() => BeaconCodec.Encode(Snap(1, 1, invalid)));

            byte[] Raw(Snapshot s) => Convert.FromBase64String(BeaconCodec.Encode(s));
            void Refused(byte[] raw) => Assert.Throws<InvalidDataException>(() => BeaconCodec.Decode(Convert.ToBase64String(raw)));
            // Each raw edit starts from a valid encoding and breaks one thing: the leading byte, a
            // negative revision, a '<' written into the bytes at a fixed offset, or a 32-bit
            // record count of −1 or 21 at another offset.
            byte[] version = Raw(Snap(1, 1)); version[0] = 2; Refused(version);
            Refused(Raw(Snap(1, -1)));
            byte[] owner = Raw(Snap(1, 1)); owner[21] = (byte)'<'; Refused(owner);
            foreach (int count in new[] { -1, 21 })
            {
                byte[] counted = Raw(Snap(1, 1));
                BitConverter.GetBytes(count).CopyTo(counted, 24);
                Refused(counted);
            }
            // Duplicate ids, one trailing byte and a buffer past the packet limit are refused too.
            // So are over-long and empty text before it is even decoded into records.
            Refused(Raw(Snap(1, 1, a, a.Copy())));
            Refused(Raw(Snap(1, 1)).Concat(new byte[1]).ToArray());
            Refused(new byte[BeaconRules.MaxPacketBytes + 1]);
            Assert.Throws<InvalidDataException>(() => BeaconCodec.Decode(new string('A', 32 * 1024 + 4)));
            Assert.Throws<InvalidDataException>(() => BeaconCodec.Decode(""));
        }

        [Fact]
        public void RegistryAcceptsOnlyNewerPublicSnapshotsOfThisWorldWithinItsCaps()
        {
            var registry = new RemoteRegistry();
            // Accept takes the sender, the snapshot, this world and the current time. The wrong
            // world, sender 0 and a snapshot holding a private record are each refused.
            Assert.False(registry.Accept(1, Snap(2, 1), 1, 0));
            Assert.False(registry.Accept(0, Snap(1, 1), 1, 0));
            Assert.False(registry.Accept(1, Snap(1, 1, Record()), 1, 0));
            Assert.True(registry.Accept(1, Snap(1, 5, SharingTests.Public()), 1, 0));
            // A lower revision is refused. The same revision is accepted again at time 10, which
            // becomes the last time this peer was heard from.
            Assert.False(registry.Accept(1, Snap(1, 4), 1, 1));
            Assert.True(registry.Accept(1, Snap(1, 5), 1, 10));
            // Heard at 10, the peer survives a prune at 55 and is gone at 55.5.
            registry.Prune(55);
            Assert.Single(registry.Peers);
            registry.Prune(55.5);
            Assert.Empty(registry.Peers);
            // Revision 4 is still refused after the prune, so the revision memory outlives the
            // peer entry.
            Assert.False(registry.Accept(1, Snap(1, 4), 1, 60));

            registry.Clear();
            // At most 64 peers at once. Sender 65 is refused while all 64 remain.
            for (long sender = 1; sender <= 64; sender++) Assert.True(registry.Accept(sender, Snap(1, 1), 1, 0));
            Assert.False(registry.Accept(65, Snap(1, 1), 1, 0));
            for (long sender = 65; sender <= 256; sender++)
            {
                // Each prune at a later time clears the earlier peers, so each new sender fits
                // under the 64 cap. Sender 257 is still refused after a full prune, because no
                // more than 256 distinct senders are ever accepted.
                registry.Prune(sender * 100);
                Assert.True(registry.Accept(sender, Snap(1, 1), 1, sender * 100));
            }
            registry.Prune(1e6);
            Assert.False(registry.Accept(257, Snap(1, 1), 1, 1e6));
        }
    }
}
