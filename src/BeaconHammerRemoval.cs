/*
 * Intercepts the local player's hammer remove when it is aimed at a beacon. A 50-unit camera ray
 * uses the player's remove mask plus the non-solid piece layer; a hit with a BeaconHitTarget
 * parent skips native removal and, unless the panel is open or the hit is beyond placement reach,
 * removes that beacon by owner and id.
 */
using HarmonyLib;
using UnityEngine;

namespace TheFifthBeacon
{
    // Only our beacons are eligible; unrelated nearby pieces keep native hammer
    // behaviour.
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class BeaconHammerRemoval
    {
        static bool Prefix(Player __instance, int ___m_removeRayMask,
            float ___m_maxPlaceDistance, Transform ___m_eye, ref bool __result)
        {
            Plugin plugin = Plugin.Instance;
            if (!plugin || !plugin.Active || __instance != Player.m_localPlayer ||
                !GameCamera.instance) return true;

            Transform cam = GameCamera.instance.transform;
            int nonsolidLayer = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer gives −1 for an unknown layer, so the extra bit is added only when that
            // layer exists.
            int mask = ___m_removeRayMask | (nonsolidLayer >= 0 ? 1 << nonsolidLayer : 0);
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit,
                50f, mask, QueryTriggerInteraction.Ignore))
                return true;

            BeaconHitTarget target = hit.collider.GetComponentInParent<BeaconHitTarget>();
            if (!target) return true;

            __result = false;
            if (BeaconInput.PanelOpen || Vector3.Distance(___m_eye.position, hit.point) >=
                ___m_maxPlaceDistance) return false;
            plugin.Remove(target.Owner, target.BeaconId);
            return false;
        }
    }
}
