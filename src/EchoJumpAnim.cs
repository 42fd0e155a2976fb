using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Gives mid-air and landing poses to the boss's humanoid rig. The poses are applied in LateUpdate,
    /// on top of whatever the Animator wrote, so this runs on every machine without anything to
    /// replicate. In the air a launch pose (blended between standing and moving by horizontal speed),
    /// an apex pose and a falling pose are mixed by vertical speed; after a real drop a short landing
    /// crouch plays. Attacks take the body back.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class EchoJumpAnim : MonoBehaviour
    {
        Animator animator;
        CharacterBody body;
        EntityStateMachine bodyEsm;
        /// <summary>
        /// Index 0 must be the pelvis, because the landing crouch moves it; other entries may be
        /// null and are then skipped.
        /// </summary>
        Transform[] bones;           // the 24 core bones, in the same order as the pose tables
        Transform pelvis;
        Quaternion[] pose;           // the final pose (scratch)
        Quaternion[] tmp;            // a launch blend (scratch, so the three poses can be read together)
        float weight;                // 0 grounded, 1 right after take-off
        float airTime;               // seconds in the air this jump
        float lastY;                 // world height last effective LateUpdate
        float vy;                    // smoothed vertical speed, m/s
        float rise;                  // how much of the launch is showing, 0 to 1
        float drop;                  // how much of the falling pose is showing, 0 to 1
        float lean;                  // how far the launch pose has turned into the moving one, 0 to 1
        bool wasAirborne;            // airborne last effective LateUpdate
        bool jumped;                 // left the ground under its own jump
        bool haveY;                  // lastY is a real reading, not its start-up zero

        // The landing crouch's pelvis offset and the position it left, so it can be withdrawn next frame
        // if nothing else has moved the pelvis since.
        Vector3 crouchOff, crouchSet;
        int fullBodyLayer = -1;      // the "FullBody, Override" layer holding the skill poses, -1 if absent

        /// <summary>
        /// Seconds for a full 0 to 1 swing of weight: 0.09 s to fade in on take-off, 0.14 s to fade
        /// out on landing. Attacks use 0.05 s.
        /// </summary>
        const float FadeIn = 0.09f, FadeOut = 0.14f;
        /// <summary>
        /// The crouch is a half-sine over this span, so it peaks at 0.15 s after touchdown and is
        /// gone by 0.30 s.
        /// </summary>
        const float LandDur = 0.30f;

        /// <summary>
        /// Attack states on the full-body layer, matched by their hashes when the body's state machine
        /// doesn't already show a skill running.
        /// </summary>
        static readonly string[] SkillStates =
        {
            "PrimaryStrikeRight", "PrimaryStrikeLeft", "PrimaryWindupRight",
            "Dash Forward, Enter", "Dash Forward, Loop", "Dash Forward, Exit",
            "Down Slam, Slash", "Down Slam, Smash", "Down Slam, Exit", "Down Slam, Recovery",
            "Teleport In", "Teleport Out", "Teleport In, Smash",
            "FinalCharge, Start", "FinalCharge, Pulse",
            "Summon Clone, Start", "Summon Clone, Exit",
        };
        /// <summary>
        /// Built on first use and shared by every instance.
        /// </summary>
        static HashSet<int> skillHashes;

        void Start()
        {
            animator = GetComponentInChildren<Animator>();
            var cm = GetComponent<CharacterModel>();
            body = cm ? cm.body : null;
            // Without an animator or body the component stays disabled, so LateUpdate can use both
            // without checks.
            if (!animator || !body) { enabled = false; return; }
            fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            var all = GetComponentsInChildren<Transform>(true);
            // Bones are matched by exact name. A bone that isn't found stays null in its slot, so
            // indices still line up with the pose tables.
            bones  = JumpPoses.Bones.Select(n => all.FirstOrDefault(t => t.name == n)).ToArray();
            pelvis = bones[0];
            int missing = bones.Count(b => !b);
            // With 24 bones, up to 6 may be missing; 7 or more, or no pelvis, turns the effect
            // off.
            if (!pelvis || missing > JumpPoses.Bones.Length / 4)
            {
                EchoProvidencePlugin.Log.LogWarning($"[jump] skeleton doesn't match ({missing} bones missing): jump animation off");
                enabled = false; return;
            }
            // Scratch arrays are allocated once here so LateUpdate allocates nothing.
            pose = new Quaternion[bones.Length];
            tmp = new Quaternion[bones.Length];
        }

        // A skill owns the body whenever the "Body" state machine is in anything but the main state,
        // or the full-body layer is playing (or blending into) one of the attack states.
        bool SkillOwnsBody()
        {
            // The lookup is retried every frame until the "Body" machine is found.
            if (!bodyEsm) bodyEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // A null state doesn't count as a skill, and neither does GenericCharacterMain or any
            // subclass of it.
            if (bodyEsm && bodyEsm.state != null && !(bodyEsm.state is EntityStates.GenericCharacterMain)) return true;
            if (fullBodyLayer < 0) return false;
            skillHashes ??= new HashSet<int>(SkillStates.Select(Animator.StringToHash));
            if (skillHashes.Contains(animator.GetCurrentAnimatorStateInfo(fullBodyLayer).shortNameHash)) return true;
            // A blend into an attack counts too, so the jump pose starts giving way before the
            // attack shows.
            return animator.IsInTransition(fullBodyLayer) && skillHashes.Contains(animator.GetNextAnimatorStateInfo(fullBodyLayer).shortNameHash);
        }

        /// <summary>
        /// Smoothstep with the input clamped to 0..1: 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

        /// <summary>
        /// into may be the same array as a or b, because each element is read before it is written.
        /// a and b must be at least as long as into.
        /// </summary>
        void Mix(Quaternion[] a, Quaternion[] b, float t, Quaternion[] into)
        {
            for (int i = 0; i < into.Length; i++) into[i] = Quaternion.Slerp(a[i], b[i], t);
        }

        void LateUpdate()
        {
            var motor = body.characterMotor;
            if (!motor) return;
            // Floored so a paused or zero-length frame never divides by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // The crouch offset is withdrawn only if the pelvis is still where it was left (within
            // 1e-4). If the Animator or anything else wrote it since, that write stands.
            if (crouchOff != Vector3.zero && (pelvis.localPosition - crouchSet).sqrMagnitude < 1e-8f)
                pelvis.localPosition -= crouchOff;
            crouchOff = Vector3.zero;

            // vertical speed measured from the body's own height, smoothed
            float wy = body.transform.position.y;
            // The first reading gives 0 instead of a huge speed measured from the start-up zero.
            float measured = haveY ? (wy - lastY) / dt : 0f;
            lastY = wy; haveY = true;
            // The clamp keeps teleports from spiking the speed. At 60 fps each frame moves about
            // 34% of the way to the new reading.
            vy = Mathf.Lerp(vy, Mathf.Clamp(measured, -60f, 60f), 1f - Mathf.Exp(-25f * dt));

            bool airborne = !motor.isGrounded;
            if (airborne && !wasAirborne)
            {
                // lift off: pick the launch pose, and remember whether this air time counts as a jump
                airTime = 0;
                // Either the measured rise or the motor's own upward velocity above 2.5 m/s marks
                // a jump.
                jumped = vy > 2.5f || motor.velocity.y > 2.5f;
                rise = jumped ? 1 : 0;
                drop = jumped ? 0 : 0.5f;   // a walked-off ledge starts part of the way down the arc
            }
            // Tested before airTime is advanced, so this compares the finished flight. Hops of
            // 0.22 s or less get no crouch.
            if (!airborne && wasAirborne && airTime > 0.22f) landT = 0; // a real drop, not a hair
            wasAirborne = airborne;
            airTime += dt;
            // landT keeps counting while grounded; it is only meaningful during the first LandDur
            // seconds after a reset.
            landT += dt;

            bool skill = SkillOwnsBody();
            // attacks take the body back quickly; otherwise fade in on take-off and out on landing
            float target = airborne && !skill ? 1 : 0;
            // The step dt/duration crosses 0 to 1 in that duration. At 60 fps, fading in moves
            // about 0.185 per frame.
            weight = Mathf.MoveTowards(weight, target, dt / (skill ? 0.05f : target > weight ? FadeIn : FadeOut));

            // the landing crouch: a half-sine over LandDur after a real drop
            float crouch = landT < LandDur && !airborne && !skill
                ? Mathf.Sin(Mathf.Clamp01(landT / LandDur) * Mathf.PI) : 0f;
            // With nothing to show, the Animator's pose is left untouched.
            if (weight <= 0.001f && crouch <= 0.001f) return;

            if (weight > 0.001f)
            {
                // At 60 fps this follows about 21% of the way per frame.
                float m = 1f - Mathf.Exp(-14f * dt);
                // Floored at 8 m/s. rise reaches 1 when vertical speed reaches the jump power.
                float jump = Mathf.Max(8f, body.jumpPower);
                rise = Mathf.Lerp(rise, vy > 0 ? Mathf.Clamp01(vy / jump) : 0f, m);
                // The falling pose is fully reached at 16 m/s downward.
                drop = Mathf.Lerp(drop, vy < 0 ? Mathf.Clamp01(-vy / 16f) : 0f, m);
                var vel = motor.velocity; vel.y = 0f;
                // lean reaches 1 at full move speed, which is floored at 1 to avoid dividing by
                // zero.
                lean = Mathf.Lerp(lean, Mathf.Clamp01(vel.magnitude / Mathf.Max(1f, body.moveSpeed)),
                                  1f - Mathf.Exp(-8f * dt));
                // launch (standing to moving), then apex by rise, then fall by drop
                Mix(JumpPoses.LaunchStill, JumpPoses.LaunchMove, lean, tmp);
                // rise 1 shows the launch blend and rise 0 shows the apex.
                Mix(JumpPoses.Apex, tmp, Smooth(rise), pose);
                // This blends in place; that is allowed by Mix.
                if (drop > 0.001f) Mix(pose, JumpPoses.Fall, Smooth(drop), pose);
                // The blend is from the Animator's pose by weight, so weight 0 leaves the
                // animation as it is.
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i])
                        bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, pose[i], weight);
            }

            if (crouch > 0.001f)
            {
                // The crouch never goes past 90%; at its 0.15 s peak cw is 0.9.
                float cw = skill ? 0 : crouch * 0.9f;
                // Only the first CoreCount bones take the crouch, which is all 24.
                for (int i = 0; i < JumpPoses.CoreCount; i++)
                    if (bones[i]) bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, JumpPoses.Land[i], cw);
                // drop the pelvis for the crouch; withdrawn at the start of the next LateUpdate
                crouchOff = JumpPoses.LandPelvisOffset * cw;
                pelvis.localPosition += crouchOff;
                // The position after the offset is stored, so the next frame can tell whether
                // anything moved the pelvis since.
                crouchSet = pelvis.localPosition;
            }
        }

        /// <summary>
        /// Starts far past LandDur, so no crouch plays before the first real landing.
        /// </summary>
        float landT = 99;
    }

    /// <summary>
    /// The baked jump poses as bone-local rotations, in the order of <see cref="Bones"/>.
    /// </summary>
    internal static class JumpPoses
    {
        /// <summary>
        /// Must equal the length of Bones and of every pose table.
        /// </summary>
        internal const int CoreCount = 24;

        /// <summary>
        /// The order is fixed, and every table and the bones array index by it.
        /// </summary>
        internal static readonly string[] Bones =
        {
            "pelvis","spine_01","spine_02","spine_03","spine_04","spine_05",
            "clavicle_l","upperarm_l","lowerarm_l","hand_l","clavicle_r","upperarm_r","lowerarm_r","hand_r",
            "neck_01","head","thigh_l","calf_l","foot_l","ball_l","thigh_r","calf_r","foot_r","ball_r",
        };

        // On the way up, standing still.
        internal static readonly Quaternion[] LaunchStill = new[]
        {
            new Quaternion(0.12619f, 0.71882f, -0.14305f, 0.66852f), new Quaternion(-0.01982f, -0.05032f, 0.09496f, 0.99401f), new Quaternion(0.07637f, -0.00232f, -0.03458f, 0.99648f), new Quaternion(0.07999f, -0.00698f, -0.09647f, 0.99209f), new Quaternion(0.08216f, -0.00229f, -0.04944f, 0.99539f), new Quaternion(0.0f, 0f, -0.00595f, 0.99998f), new Quaternion(0.12487f, -0.74875f, 0.01839f, 0.65073f), new Quaternion(0.67188f, -0.27995f, 0.31285f, 0.61019f), new Quaternion(0f, 0f, 0.72179f, 0.69212f), new Quaternion(-0.65938f, -0.19664f, 0.02462f, 0.72522f), new Quaternion(0.7536f, 0.09106f, 0.64924f, -0.04764f), new Quaternion(0.24497f, -0.53073f, 0.02717f, 0.81091f), new Quaternion(-0.18335f, 0.04372f, 0.072f, 0.97943f), new Quaternion(-0.47469f, -0.02642f, -0.40821f, 0.77932f), new Quaternion(-0.23541f, -0.02516f, 0.2043f, 0.94985f), new Quaternion(-0.07114f, 0.06999f, -0.17573f, 0.97937f), new Quaternion(0.25469f, -0.18196f, -0.22309f, 0.92318f), new Quaternion(0.03299f, 0.38601f, 0.43595f, 0.81231f), new Quaternion(0.06107f, 0.01124f, 0.26528f, 0.96217f), new Quaternion(0f, 0, 0.7071f, 0.70711f), new Quaternion(-0.01109f, 0.15082f, 0.98848f, -0.00556f), new Quaternion(0.00432f, -0.01071f, 0.29288f, 0.95608f), new Quaternion(0.09519f, -0.02081f, 0.33771f, 0.93619f), new Quaternion(0f, 0, 0.7071f, 0.70711f),
        };

        // On the way up, while moving.
        internal static readonly Quaternion[] LaunchMove = new[]
        {
            new Quaternion(0.16236f, 0.71261f, -0.10123f, 0.67496f), new Quaternion(-0.01982f, -0.05032f, 0.09496f, 0.99401f), new Quaternion(0.07637f, -0.00232f, -0.03458f, 0.99648f), new Quaternion(0.07999f, -0.00698f, -0.09647f, 0.99209f), new Quaternion(0.08216f, -0.00229f, -0.04944f, 0.99539f), new Quaternion(0.0f, 0f, -0.00595f, 0.99998f), new Quaternion(0.12487f, -0.74875f, 0.01839f, 0.65073f), new Quaternion(0.67188f, -0.27995f, 0.31285f, 0.61019f), new Quaternion(0f, 0f, 0.72179f, 0.69212f), new Quaternion(-0.65938f, -0.19664f, 0.02462f, 0.72522f), new Quaternion(0.7536f, 0.09106f, 0.64924f, -0.04764f), new Quaternion(0.25435f, -0.55906f, -0.0057f, 0.78913f), new Quaternion(-0.09269f, 0.04801f, 0.07521f, 0.99169f), new Quaternion(-0.47469f, -0.02642f, -0.40821f, 0.77932f), new Quaternion(-0.23861f, -0.01016f, 0.20056f, 0.95013f), new Quaternion(-0.07207f, 0.06554f, -0.19234f, 0.97648f), new Quaternion(0.24216f, -0.18006f, -0.22513f, 0.92642f), new Quaternion(0.05106f, 0.38053f, 0.44012f, 0.81171f), new Quaternion(0.06372f, 0.00926f, 0.26588f, 0.96185f), new Quaternion(0f, 0, 0.7071f, 0.70711f), new Quaternion(-0.01086f, 0.15213f, 0.98829f, -0.00545f), new Quaternion(-2e-05f, -0.00888f, 0.29311f, 0.95604f), new Quaternion(0.09029f, -0.01624f, 0.3378f, 0.93673f), new Quaternion(0f, 0, 0.7071f, 0.70711f),
        };

        // Near the top of the arc.
        internal static readonly Quaternion[] Apex = new[]
        {
            new Quaternion(0.12255f, 0.71931f, -0.14721f, 0.66776f), new Quaternion(-0.01978f, -0.04655f, 0.10469f, 0.99322f), new Quaternion(0.07715f, 0.00196f, -0.02505f, 0.9967f), new Quaternion(0.08019f, -0.00121f, -0.08778f, 0.99291f), new Quaternion(0.08149f, 0.00479f, -0.04176f, 0.99579f), new Quaternion(-0.00108f, 0.00764f, 0.00114f, 0.99997f), new Quaternion(0.12487f, -0.74875f, 0.01839f, 0.65073f), new Quaternion(0.67188f, -0.27995f, 0.31285f, 0.61019f), new Quaternion(0f, 0f, 0.72179f, 0.69212f), new Quaternion(-0.65938f, -0.19664f, 0.02462f, 0.72522f), new Quaternion(0.7536f, 0.09106f, 0.64924f, -0.04764f), new Quaternion(0.3406f, -0.47352f, -0.09208f, 0.80702f), new Quaternion(-0.19234f, 0.04327f, 0.07165f, 0.97775f), new Quaternion(-0.47469f, -0.02642f, -0.40821f, 0.77932f), new Quaternion(-0.23509f, -0.02666f, 0.20467f, 0.94981f), new Quaternion(-0.07072f, 0.07284f, -0.16579f, 0.98092f), new Quaternion(0.25318f, -0.23996f, -0.30239f, 0.88706f), new Quaternion(0.0392f, 0.48642f, 0.50378f, 0.71278f), new Quaternion(0.07637f, 0.04285f, 0.28956f, 0.95315f), new Quaternion(0f, 0, 0.7071f, 0.70711f), new Quaternion(-0.0625f, 0.13222f, 0.96604f, 0.213f), new Quaternion(0.01833f, -0.04187f, 0.61433f, 0.78772f), new Quaternion(0.09571f, -0.02124f, 0.33769f, 0.93614f), new Quaternion(0f, 0, 0.7071f, 0.70711f),
        };

        // Coming back down.
        internal static readonly Quaternion[] Fall = new[]
        {
            new Quaternion(0.1043f, 0.72146f, -0.16793f, 0.66364f), new Quaternion(-0.01998f, -0.04652f, 0.10468f, 0.99322f), new Quaternion(0.07695f, 0.00199f, -0.02505f, 0.99672f), new Quaternion(0.07999f, -0.0012f, -0.08778f, 0.99292f), new Quaternion(0.08129f, 0.00477f, -0.04176f, 0.9958f), new Quaternion(-0.00128f, 0.00761f, 0.00114f, 0.99997f), new Quaternion(0.12487f, -0.74875f, 0.01839f, 0.65073f), new Quaternion(0.67188f, -0.27995f, 0.31285f, 0.61019f), new Quaternion(0f, 0f, 0.72179f, 0.69212f), new Quaternion(-0.65938f, -0.19664f, 0.02462f, 0.72522f), new Quaternion(0.7536f, 0.09106f, 0.64924f, -0.04764f), new Quaternion(0.43001f, -0.48079f, -0.19604f, 0.73858f), new Quaternion(-0.23705f, 0.04096f, 0.06978f, 0.96812f), new Quaternion(-0.47469f, -0.02642f, -0.40821f, 0.77932f), new Quaternion(-0.23347f, -0.03416f, 0.20652f, 0.94957f), new Quaternion(-0.06739f, 0.09669f, -0.08239f, 0.98961f), new Quaternion(0.25665f, -0.0714f, -0.07111f, 0.96124f), new Quaternion(0.00982f, 0.17477f, 0.27834f, 0.9444f), new Quaternion(0.08311f, 0.06325f, 0.3035f, 0.94709f), new Quaternion(0f, 0, 0.7071f, 0.70711f), new Quaternion(-0.01116f, 0.15003f, 0.9886f, -0.00564f), new Quaternion(0.00799f, -0.01323f, 0.30922f, 0.95087f), new Quaternion(0.09918f, -0.02372f, 0.3701f, 0.92338f), new Quaternion(0f, 0, 0.7071f, 0.70711f),
        };

        // A quick crouch on landing, with the pelvis dropped by LandPelvisOffset.
        internal static readonly Quaternion[] Land = new[]
        {
            new Quaternion(0.1043f, 0.72146f, -0.16793f, 0.66364f), new Quaternion(-0.02048f, -0.03384f, 0.13702f, 0.98978f), new Quaternion(0.0788f, 0.01637f, 0.0067f, 0.99673f), new Quaternion(0.07991f, 0.01807f, -0.05875f, 0.99491f), new Quaternion(0.07833f, 0.02828f, -0.01615f, 0.9964f), new Quaternion(-0.00554f, 0.03295f, 0.02475f, 0.99914f), new Quaternion(0.12487f, -0.74875f, 0.01839f, 0.65073f), new Quaternion(0.67188f, -0.27995f, 0.31285f, 0.61019f), new Quaternion(0f, 0f, 0.72179f, 0.69212f), new Quaternion(-0.65938f, -0.19664f, 0.02462f, 0.72522f), new Quaternion(0.7536f, 0.09106f, 0.64924f, -0.04764f), new Quaternion(0.15362f, -0.31896f, 0.12677f, 0.92661f), new Quaternion(-0.23705f, 0.04096f, 0.06978f, 0.96812f), new Quaternion(-0.47469f, -0.02642f, -0.40821f, 0.77932f), new Quaternion(-0.23347f, -0.03416f, 0.20652f, 0.94957f), new Quaternion(-0.07447f, 0.03856f, -0.28028f, 0.95625f), new Quaternion(0.24729f, -0.1942f, -0.13301f, 0.93992f), new Quaternion(0.04198f, 0.54057f, 0.43732f, 0.71748f), new Quaternion(0.01188f, -0.37517f, -0.26742f, 0.88747f), new Quaternion(0f, 0, 0.7071f, 0.70711f), new Quaternion(-0.05497f, 0.11892f, 0.97473f, 0.18095f), new Quaternion(0.05475f, -0.07458f, 0.68935f, 0.71849f), new Quaternion(0.06459f, 0.02604f, -0.47111f, 0.87932f), new Quaternion(0f, 0, 0.7071f, 0.70711f),
        };

        /// <summary>
        /// Applied in the pelvis's local space and scaled by cw; at the 0.9 peak it is (0, -0.045,
        /// -0.27).
        /// </summary>
        internal static readonly Vector3 LandPelvisOffset = new Vector3(0f, -0.05f, -0.3f);
    }
}
