/*
 * Reserves a custom damage type at init and, on each server damage report that carries it, gives
 * the victim a timed Entangle buff and zeroes its velocity. Init must run before any attack tags
 * damage with HoldType.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

// Damage carrying this type roots the victim long enough for the clone's cleave to land.
internal static class CleaveHold
{
    internal static DamageAPI.ModdedDamageType HoldType;

    internal static void Init()
    {
        HoldType = DamageAPI.ReserveDamageType();
        GlobalEventManager.onServerDamageDealt += OnDamage;
    }

    static void OnDamage(DamageReport r)
    {
        if (r?.damageInfo == null || !r.victimBody) return;
        if (!DamageAPI.HasModdedDamageType(r.damageInfo, HoldType)) return;

        // The hold is never shorter than the echo delay plus 0.25 s. For example, a hold of 0.5
        // with a delay of 0.4 gives max(0.5, 0.65) = 0.65 s.
        float secs = Mathf.Max(EchoProvidencePlugin.cCleaveHold.Value, EchoProvidencePlugin.cCleaveEchoDelay.Value + 0.25f);
        r.victimBody.AddTimedBuff(RoR2Content.Buffs.Entangle, secs);
        if (r.victimBody.characterMotor) r.victimBody.characterMotor.velocity = Vector3.zero;
        else if (r.victimBody.rigidbody) r.victimBody.rigidbody.velocity = Vector3.zero;
    }
}
