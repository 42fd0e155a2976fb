using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

/// <summary>Holds a body in the air while a skill runs: an airborne start grants anti-gravity and freezes velocity;
/// otherwise horizontal motion is stopped and the fall speed is capped.</summary>
internal struct AirHold
{
    private CharacterMotor motor; private bool floating;
    internal bool Floating => floating;
    internal void Begin(CharacterMotor m)
    {
        motor = m; floating = false;
        if (!m || m.isGrounded) return;
        floating = true;
        // Begin and End must pair: each floating Begin adds one anti-gravity granter, and only End
        // removes it.
        var gp = m.gravityParameters; gp.channeledAntiGravityGranterCount++; m.gravityParameters = gp;
        if (m.hasEffectiveAuthority) m.velocity = Vector3.zero;
    }
    internal void Tick()
    {
        if (!motor) return;
        // While floating, velocity stays zero. Otherwise horizontal motion is dropped and the fall
        // is capped at 1.5 units per second.
        motor.velocity = floating ? Vector3.zero : new Vector3(0f, Mathf.Max(motor.velocity.y, -1.5f), 0f);
        motor.moveDirection = Vector3.zero;
    }
    internal void End()
    {
        if (motor && floating)
        {
            var gp = motor.gravityParameters;
            // Clamped at zero so the count never goes negative.
            gp.channeledAntiGravityGranterCount = Mathf.Max(0, gp.channeledAntiGravityGranterCount - 1);
            motor.gravityParameters = gp;
        }
        floating = false; motor = null;
    }
}
