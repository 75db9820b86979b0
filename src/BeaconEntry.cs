/*
 * Holds one beacon's state as plain mutable fields with no behaviour of its own; only the tint
 * block is created up front, and every other field starts at its default.
 */
using UnityEngine;

namespace TheFifthBeacon
{
    /// <summary>
    /// One active beacon: its world objects, sound and map pin.
    /// </summary>
    internal sealed class BeaconEntry
    {
        internal string Key;
        internal string OwnerName;
        internal long Owner;
        internal BeaconRecord Record;
        internal Minimap.PinData Pin;
        internal GameObject Root;
        internal LineRenderer Core;
        internal LineRenderer Halo;
        internal LineRenderer[] Elements;
        internal Transform LightRoot;
        internal LineRenderer[] Rings;
        internal MeshRenderer Tube;
        internal AudioSource Hum;
        /// <summary>
        /// Each entry gets its own block, so setting the tint on one beacon does not touch
        /// another's.
        /// </summary>
        internal MaterialPropertyBlock Tint = new MaterialPropertyBlock();
        internal Vector3 Target;
        internal float Born;
        internal float NextSurface;
        internal bool Falling;
    }
}
