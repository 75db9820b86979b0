using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TheFifthBeacon.Tests
{
    public class RulesTests
    {
        internal static BeaconRecord Record(double created = 1, Visibility visibility = Visibility.Private) => new BeaconRecord
        {
            Id = Guid.NewGuid().ToString("N"), Label = "", Created = created, Visibility = visibility, Clock = LifetimeClock.Permanent
        };

        [Fact]
        public void AddClampsTheLimitReplacesTheOldestRejectsAndRefusesDuplicates()
        {
            var list = new List<BeaconRecord>();
            Assert.True(BeaconRules.Add(list, Record(5), 0, LimitBehaviour.ReplaceOldest));
            Assert.True(BeaconRules.Add(list, Record(6), 0, LimitBehaviour.ReplaceOldest));
            Assert.Equal(6, list.Single().Created);
            Assert.False(BeaconRules.Add(list, Record(7), -3, LimitBehaviour.Reject));

            list.Clear();
            for (int i = 0; i < 25; i++) BeaconRules.Add(list, Record(i), 99, LimitBehaviour.ReplaceOldest);
            Assert.Equal(Enumerable.Range(5, 20), list.Select(r => (int)r.Created));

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
            limits.Label = new string('a', 48); limits.X = 20000; limits.Y = 5000; limits.Z = -20000; limits.Colour = 4;
            Assert.True(BeaconRules.Valid(limits));
        }

        [Fact]
        public void CleanLabelDropsWhatValidRefusesAndCutsTo48()
        {
            Assert.Equal("", BeaconRules.CleanLabel(null));
            Assert.Equal("abc", BeaconRules.CleanLabel("a<b>c"));
            Assert.Equal("ab", BeaconRules.CleanLabel("a\tb\n"));
            Assert.Equal(new string('x', 48), BeaconRules.CleanLabel(new string('x', 60)));
        }
    }
}
