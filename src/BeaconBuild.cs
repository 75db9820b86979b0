/*
 * Adds two free build pieces to the hammer's piece table and turns their placement into beacon
 * creation instead of native building. Ensure builds the templates under an inactive holder kept
 * across scene loads, adds them to the table and refreshes the local player's available pieces;
 * Dispose takes them out again. The UpdateAvailable prefix adds the template names to the set it
 * is given, so that table lists them. The TryPlacePiece and PlacePiece prefixes recognise these
 * pieces by name prefix, hand the pose to Plugin.Place and skip native placement for them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheFifthBeacon
{
    internal static class BeaconBuild
    {
        /// <summary>
        /// Templates in creation order, Signal then Lighthouse; Ensure treats a count of 2 on the
        /// same table as already built.
        /// </summary>
        internal static readonly List<GameObject> Pieces = new();
        /// <summary>
        /// Invoked after registration so the local player's build menu picks up the new pieces
        /// without waiting for a native refresh.
        /// </summary>
        private static readonly MethodInfo UpdateAvailable = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Table the templates were added to; BeaconRecipes compares against it so other piece
        /// tables get no extra names.
        /// </summary>
        internal static PieceTable Table;
        /// <summary>
        /// Inactive parent, so the templates stay inactive in the hierarchy and never appear in the
        /// world.
        /// </summary>
        private static GameObject cache;

        internal static void Ensure(Plugin p)
        {
            // Returns quietly while placement is off or ObjectDB is not loaded yet, so callers can
            // retry later.
            if (!p.BuildPlacement.Value || !ObjectDB.instance) return;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (!hammer) throw new InvalidOperationException("Hammer prefab was not available.");
            PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // A different table or a partial build falls through to Dispose, which takes the old
            // templates out of the old table before rebuilding, so no duplicates pile up.
            if (Table == table && Pieces.Count == 2) return;
            Dispose();
            Table = table;
            cache = new GameObject("FifthBeacon build templates");
            // Deactivated before any child is added, so the templates are inactive from the start.
            cache.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(cache);

            foreach (BeaconKind kind in new[] { BeaconKind.Signal, BeaconKind.Lighthouse })
            {
                // These names are what IsOurs and Place match on; renaming them breaks
                // recognition.
                GameObject template = new(kind == BeaconKind.Signal
                    ? "TY_FifthBeaconSignal"
                    : "TY_FifthBeaconLighthouse");
                template.transform.SetParent(cache.transform, false);
                template.layer = LayerMask.NameToLayer("piece");
                // The copy is switched on so that clones of the template show the visual once they
                // are active.
                GameObject visual = UnityEngine.Object.Instantiate(p.Visuals.Template(kind),
                    template.transform, false);
                visual.SetActive(true);

                Piece piece = template.AddComponent<Piece>();
                piece.m_name = kind == BeaconKind.Signal ? "The Fifth Beacon" : "Fifth Harbour Beacon";
                // The menu key is read only here, so the text changes only when Ensure rebuilds.
                piece.m_description = "Free navigation marker. " + p.MenuKey.Value +
                    ": colour, privacy and lifetime. Remove using its map pin or beacon manager. "
                    + "Visible only to mod users.";
                piece.m_icon = p.Visuals.Icon(kind);
                piece.m_enabled = true;
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_usage = Piece.UsageTagFlags.MultiPlacement | Piece.UsageTagFlags.NoInfo;
                // No requirements and no crafting station make the piece free to place anywhere.
                piece.m_resources = Array.Empty<Piece.Requirement>();
                piece.m_craftingStation = null;
                piece.m_comfort = 0;
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_clipGround = true;
                piece.m_clipEverything = true;
                piece.m_noClipping = false;
                piece.m_noInWater = false;
                piece.m_notOnWood = false;
                piece.m_canBeRemoved = false;
                piece.m_canRotate = true;
                piece.m_allowedInDungeons = false;
                piece.m_allowedInDeepSnow = true;
                piece.m_noVines = true;

                // A 0.8 × 1.8 × 0.8 box centred 0.9 up spans from the template origin (0.9 − 0.9)
                // to 1.8 above it.
                BoxCollider collider = template.AddComponent<BoxCollider>();
                collider.size = new Vector3(.8f, 1.8f, .8f);
                collider.center = Vector3.up * .9f;

                Pieces.Add(template);
                Table.m_pieces.Add(template);
            }
            UpdateAvailable.Invoke(Player.m_localPlayer, null);
        }

        /// <summary>
        /// StartsWith rather than equality, so cloned objects whose names gain a suffix still
        /// match.
        /// </summary>
        internal static bool IsOurs(Piece piece) =>
            piece && (piece.gameObject.name.StartsWith("TY_FifthBeaconSignal", StringComparison.Ordinal) ||
                piece.gameObject.name.StartsWith("TY_FifthBeaconLighthouse", StringComparison.Ordinal));

        /// <summary>
        /// Picks the kind from the name prefix and switches the plugin to it, then passes only the
        /// yaw of the rotation to Plugin.Place; pitch and roll are dropped.
        /// </summary>
        internal static bool Place(Piece piece, Vector3 position, Quaternion rotation)
        {
            Plugin p = Plugin.Instance;
            if (!p || !p.Active || !p.BuildPlacement.Value) return false;
            BeaconKind kind = piece.gameObject.name.StartsWith("TY_FifthBeaconLighthouse", StringComparison.Ordinal)
                ? BeaconKind.Lighthouse : BeaconKind.Signal;
            if (p.Kind != kind) p.SelectKind(kind);
            return p.Place(position, false, rotation.eulerAngles.y);
        }

        /// <summary>
        /// Also runs when nothing was built: the list is empty and the holder null, so each step
        /// does nothing.
        /// </summary>
        internal static void Dispose()
        {
            if (Table) foreach (GameObject piece in Pieces)
                if (piece) Table.m_pieces.Remove(piece);
            Pieces.Clear(); Table = null;
            if (cache) UnityEngine.Object.Destroy(cache);
            cache = null;
        }
    }

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class BeaconRecipes
    {
        /// <summary>
        /// Copies the set before adding names, so the caller's set is not changed.
        /// </summary>
        static void Prefix(PieceTable __instance, ref HashSet<string> __0)
        {
            if (__instance != BeaconBuild.Table || !Plugin.Instance || !Plugin.Instance.BuildPlacement.Value) return;
            __0 = new HashSet<string>(__0);
            foreach (GameObject piece in BeaconBuild.Pieces)
                if (piece) __0.Add(piece.GetComponent<Piece>().m_name);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class BeaconPlacement
    {
        private static readonly MethodInfo UpdateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
        private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");

        /// <summary>
        /// Runs ahead of other prefixes, so no other patch acts on a beacon placement.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {
            if (!BeaconBuild.IsOurs(__0)) return true;
            // Native code sees the placement as not done, so it charges or places nothing.
            __result = false;
            try
            {
                // Calls for any other player are consumed without effect.
                if (__instance != Player.m_localPlayer) return false;
                // The throttled ghost is only for preview. Resolve its current
                // pose before confirming, so fast revisions do not place stale.
                UpdateGhost.Invoke(__instance, new object[] { true });
                GameObject ghost = Ghost.GetValue(__instance) as GameObject;
                // A beacon is placed only while the ghost is active and the status reads as its
                // zero value; any other status shows the hint instead.
                if (ghost && ghost.activeSelf && Convert.ToInt32(Status.GetValue(__instance)) == 0)
                    BeaconBuild.Place(__0, ghost.transform.position, ghost.transform.rotation);
                else Plugin.Instance.Message("Choose a valid outdoor placement, or use the map.");
            }
            catch (Exception e) { Plugin.Instance.LogError("Beacon placement", e); Plugin.Instance.Message("Placement failed; see BepInEx log."); }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BeaconDirectPlacement
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, Piece __0, Vector3 __1, Quaternion __2)
        {
            if (!BeaconBuild.IsOurs(__0)) return true;
            // Uses the given pose directly, with no ghost check; failures are only logged, with no
            // message to the player.
            try { if (__instance == Player.m_localPlayer) BeaconBuild.Place(__0, __1, __2); }
            catch (Exception e) { Plugin.Instance.LogError("Direct beacon placement", e); }
            return false;
        }
    }
}
