/*
 * A skill state that locks facing to the flattened aim and holds the body in place. After a 0.32 s
 * windup it plays the slam effects and creates a CollapseLine starting 1.8 units ahead of the
 * feet. The authority side returns to the main state 0.3 s later. Whether the line deals damage
 * depends on the authority flag passed to it.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

// Slams the ground in front and sends a line of pillars out along the aim direction.
public class EchoCollapse : BaseSkillState
{
    const float WindupDur = 0.32f;
    const float RecoverDur = 0.3f;
    bool slammed;
    Vector3 dir;

    public override void OnEnter()
    {
        base.OnEnter();

        var look = GetAimRay().direction; look.y = 0f;
        // If the aim is nearly straight up or down (flattened length under 0.02), the body's
        // current forward is used instead.
        if (look.sqrMagnitude < 0.0004f)
        {
            look = characterDirection ? characterDirection.forward : transform.forward;
            look.y = 0f;
        }
        dir = look.normalized;
        if (characterDirection) characterDirection.forward = dir;

        StartAimMode(WindupDur + RecoverDur, true);
        PlayCrossfade("FullBody, Override", "Down Slam, Smash", "DownSlam.playbackRate", 0.775f, 0.05f);
        Util.PlaySound("Play_Boss_Providence_Primary_SwordLunge_Start", gameObject);
        Fx.FlashOverlay(GetModelTransform() ? GetModelTransform().GetComponent<CharacterModel>() : null, 0.42f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (characterDirection)
        {
            characterDirection.forward = dir;
            characterDirection.moveVector = Vector3.zero;
        }
        // Only horizontal velocity is cleared, and only while grounded, so vertical motion is
        // kept.
        if (isAuthority && characterMotor && characterMotor.isGrounded)
            characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);

        // The slammed flag makes the line spawn once per entry to this state.
        if (!slammed && fixedAge >= WindupDur)
        {
            slammed = true;
            var origin = characterBody.footPosition + dir * 1.8f;
            Util.PlaySound("Play_Boss_Providence_Primary_Desperation_SwordGroundImpact", gameObject);
            Fx.Spawn(Fx.smashExplosion, origin, Quaternion.LookRotation(dir));
            EchoProvidencePlugin.Shake(origin, 1.4f, RecoverDur, 30f);
            CollapseLine.Create(characterBody, origin, dir, isAuthority);
        }

        if (isAuthority && fixedAge >= WindupDur + RecoverDur) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        if (!outer.destroying) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
        base.OnExit();
    }

    /// <summary>
    /// Until 0.47 s only interrupts of at least PrioritySkill apply; after that, Skill priority is
    /// enough.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => fixedAge > 0.47f ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
}
