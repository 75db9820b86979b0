/*
 * Removes a beacon when the local player hits its object with positive damage, if the plugin is
 * active and destroyable is set, at most once per second.
 */
using UnityEngine;

namespace TheFifthBeacon;

public sealed class BeaconHitTarget : MonoBehaviour, IDestructible {
    internal long Owner;
    internal string BeaconId;
    private float lastHit=-10f;
    public DestructibleType GetDestructibleType()=>DestructibleType.Default;
    public void Damage(HitData hit) {
        var p=Plugin.Instance;
        if(p&&p.Active&&p.Destroyable.Value&&hit!=null&&hit.GetAttacker()==Player.m_localPlayer&&hit.GetTotalDamage()>0f&&Time.unscaledTime-lastHit>1f){
            lastHit=Time.unscaledTime;
            p.Remove(Owner,BeaconId);
        }
    }
}
