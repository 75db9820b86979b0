/*
 * Keeps a bounded list of beacon records, checks every record's fields, and converts snapshots of
 * such lists to and from a Base64 binary packet. BeaconRules holds the limits, the validity test
 * and the lifetime arithmetic that the other classes call. BeaconCodec writes and reads a
 * versioned layout whose field order must match on both sides. RemoteRegistry keeps the newest
 * accepted snapshot per sender and drops senders that fall silent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TheFifthBeacon
{
    public enum BeaconKind { Signal, Lighthouse }
    public enum Visibility { Private, Public }
    public enum LifetimeClock { RealTime, GameTime, Permanent }
    public enum LimitBehaviour { ReplaceOldest, Reject }

    internal static class BeaconRules
    {
        internal const int MaxRecords = 20, MaxPacketBytes = 16 * 1024, ColourCount = 5;
        internal static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        /// <summary>
        /// Fractional seconds since the Unix epoch, taken from UTC so local time zones do not shift
        /// it.
        /// </summary>
        internal static double NowUtc { get { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
        /// <summary>
        /// Compares Expires against whichever clock the record uses; a RealTime record with Expires
        /// 1000 counts as expired once utc reaches 1000.
        /// </summary>
        internal static bool Expired(BeaconRecord r, double utc, double game)
        {
            if (r.Clock == LifetimeClock.Permanent) return false;
            return (r.Clock == LifetimeClock.RealTime ? utc : game) >= r.Expires;
        }
        /// <summary>
        /// GameTime treats value as a count of days, so value 2 with dayLength 1200 at game time
        /// 5000 gives 7400. Permanent returns 0 without checking value.
        /// </summary>
        internal static double Deadline(LifetimeClock clock, double value, double utc, double game, double dayLength)
        {
            if (clock == LifetimeClock.Permanent) return 0;
            if (!Finite(value) || value <= 0 || !Finite(dayLength) || dayLength <= 0) throw new ArgumentException("Invalid lifetime");
            return clock == LifetimeClock.RealTime ? utc + value : game + value * dayLength;
        }
        internal static bool Valid(BeaconRecord r)
        {
            // Id must be exactly 32 hex digits without dashes. The label test rejects the same
            // characters CleanLabel removes, so a cleaned label of 48 characters or fewer passes.
            return r != null && Guid.TryParseExact(r.Id, "N", out _) && r.Label != null && r.Label.Length <= 48 && !r.Label.Any(c => char.IsControl(c) || c == '<' || c == '>') &&
                   Finite(r.X) && Finite(r.Y) && Finite(r.Z) && Finite(r.Yaw) && Math.Abs(r.X) <= 20000 && Math.Abs(r.Z) <= 20000 && r.Y >= -1000 && r.Y <= 5000 &&
                   Enum.IsDefined(typeof(BeaconKind), r.Kind) && Enum.IsDefined(typeof(Visibility), r.Visibility) && Enum.IsDefined(typeof(LifetimeClock), r.Clock) &&
                   Finite(r.Expires) && r.Expires >= 0 && Finite(r.Created) && r.Created >= 0 && r.Colour >= 0 && r.Colour < ColourCount;
        }
        /// <summary>
        /// Null becomes empty. Filtering runs before Take, so this keeps the first 48 characters
        /// that survive.
        /// </summary>
        internal static string CleanLabel(string label) { return new string((label ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(48).ToArray()); }
        internal static bool Add(List<BeaconRecord> list, BeaconRecord item, int limit, LimitBehaviour behaviour)
        {
            // Both rejections happen before anything is removed, so a false result leaves the list
            // unchanged.
            if (!Valid(item) || list.Any(r => r.Id == item.Id)) return false;
            // Clamps the limit to 1..20, so 0 becomes 1 and 50 becomes 20.
            limit = Math.Max(1, Math.Min(MaxRecords, limit));
            // Under ReplaceOldest, the loop removes the record with the smallest Created until
            // there is room. It may remove several if the list is already over the limit. On ties,
            // OrderBy is stable, so the earlier entry in the list goes first.
            if (list.Count >= limit && behaviour == LimitBehaviour.Reject) return false;
            while (list.Count >= limit) list.Remove(list.OrderBy(r => r.Created).First());
            list.Add(item);
            return true;
        }
    }

    internal sealed class Snapshot
    {
        public long World, Revision;
        public string Owner;
        public List<BeaconRecord> Records = new List<BeaconRecord>();
    }

    internal static class BeaconCodec
    {
        internal static string Encode(Snapshot s)
        {
            if (s.Records.Count > BeaconRules.MaxRecords) throw new InvalidDataException("Too many beacons");
            using (MemoryStream ms = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // The leading Int32 1 is the protocol version Decode requires. Strings are written
                // length-prefixed in UTF-8.
                w.Write(1); w.Write(s.World); w.Write(s.Revision); w.Write(BeaconRules.CleanLabel(s.Owner)); w.Write(s.Records.Count);
                foreach (BeaconRecord r in s.Records)
                {
                    // An invalid record throws partway through, and no packet is returned.
                    if (!BeaconRules.Valid(r)) throw new InvalidDataException("Invalid beacon");
                    w.Write(r.Id); w.Write(r.Label); w.Write(r.X); w.Write(r.Y); w.Write(r.Z); w.Write(r.Yaw); w.Write((byte)r.Kind); w.Write((byte)r.Visibility);
                    w.Write((byte)r.Clock); w.Write(r.Expires); w.Write(r.Created); w.Write(r.Colour); w.Write(r.AllowRemoval); w.Write(r.MapPlaced);
                }
                w.Flush();
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static Snapshot Decode(string text)
        {
            // The character cap bounds the Base64 text before decoding. The byte cap is checked
            // after.
            if (string.IsNullOrEmpty(text) || text.Length > 32 * 1024) throw new InvalidDataException("Packet size");
            byte[] raw = Convert.FromBase64String(text);
            if (raw.Length > BeaconRules.MaxPacketBytes) throw new InvalidDataException("Packet size");
            using (MemoryStream ms = new MemoryStream(raw, false)) using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
            {
                if (r.ReadInt32() != 1) throw new InvalidDataException("Protocol version");
                Snapshot s = new Snapshot { World = r.ReadInt64(), Revision = r.ReadInt64(), Owner = r.ReadString() };
                // An owner containing characters CleanLabel would strip is rejected here rather
                // than cleaned.
                if (s.Revision < 0 || s.Owner.Length > 48 || BeaconRules.CleanLabel(s.Owner) != s.Owner) throw new InvalidDataException("Header");
                int count = r.ReadInt32();
                if (count < 0 || count > BeaconRules.MaxRecords) throw new InvalidDataException("Record count");
                HashSet<string> ids = new HashSet<string>();
                for (int i = 0; i < count; i++)
                {
                    // Fields are read in the same order Encode writes them. Enum bytes are cast
                    // without a check, so Valid catches any undefined value.
                    BeaconRecord item = new BeaconRecord { Id = r.ReadString(), Label = r.ReadString(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Yaw = r.ReadSingle(),
                        Kind = (BeaconKind)r.ReadByte(), Visibility = (Visibility)r.ReadByte(), Clock = (LifetimeClock)r.ReadByte(), Expires = r.ReadDouble(), Created = r.ReadDouble(),
                        Colour = r.ReadInt32(), AllowRemoval = r.ReadBoolean(), MapPlaced = r.ReadBoolean() };
                    if (!BeaconRules.Valid(item) || !ids.Add(item.Id)) throw new InvalidDataException("Invalid or duplicate beacon");
                    s.Records.Add(item);
                }
                // Any bytes left after the last record make the whole packet fail.
                if (ms.Position != ms.Length) throw new InvalidDataException("Trailing data");
                return s;
            }
        }
    }

    internal sealed class RemoteOwner
    {
        public Snapshot Snapshot;
        public double LastSeen;
    }

    internal sealed class RemoteRegistry
    {
        internal readonly Dictionary<long, RemoteOwner> Peers = new Dictionary<long, RemoteOwner>();
        private readonly Dictionary<long, long> revisions = new Dictionary<long, long>();
        internal bool Accept(long sender, Snapshot s, long world, double now)
        {
            // Only public, valid, distinct-id records from a nonzero sender in the same world are
            // accepted.
            if (sender == 0 || s == null || s.World != world || s.Revision < 0 || s.Records.Count > BeaconRules.MaxRecords ||
                s.Records.Any(b => !BeaconRules.Valid(b) || b.Visibility != Visibility.Public) || s.Records.Select(b => b.Id).Distinct().Count() != s.Records.Count) return false;
            long last;
            // Only a strictly lower revision is refused, so resending the same revision refreshes
            // LastSeen. Revisions outlive Prune, so a returning sender cannot go backwards.
            if (revisions.TryGetValue(sender, out last) && s.Revision < last) return false;
            // At most 256 senders are tracked for revisions, and at most 64 live peers are kept.
            if (!revisions.ContainsKey(sender) && revisions.Count >= 256) return false;
            RemoteOwner old;
            if (Peers.TryGetValue(sender, out old) && s.Revision < old.Snapshot.Revision) return false;
            if (old == null && Peers.Count >= 64) return false;
            revisions[sender] = s.Revision;
            Peers[sender] = new RemoteOwner { Snapshot = s, LastSeen = now };
            return true;
        }
        /// <summary>
        /// Keys are copied to an array first because the dictionary cannot change while it is being
        /// enumerated. Revision history is left intact.
        /// </summary>
        internal void Prune(double now) { foreach (long key in Peers.Where(p => now - p.Value.LastSeen > 45).Select(p => p.Key).ToArray()) Peers.Remove(key); }
        /// <summary>
        /// Clearing revisions too means any revision from any sender is accepted again afterwards.
        /// </summary>
        internal void Clear() { Peers.Clear(); revisions.Clear(); }
    }
}
