using System;
using System.Collections;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Spawn state: the boss is briefly invincible on the server, held in place while it rises, and its
    /// model rises out of a portal (see <see cref="EchoPortalRise"/>).
    /// </summary>
    public class EchoSpawnIntro : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // The buff is granted only on the server. At 1.95 s it outlasts both this 1.45 s state
            // and the 1.75 s portal.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 1.95f);
            // Only the authority writes the motor's velocity.
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
            var m = GetModelTransform();
            // The rise runs on the model, not the body, so it is purely visual and keeps going
            // after this state ends.
            if (m) EchoPortalRise.Begin(m, characterBody.footPosition, m.GetComponent<CharacterModel>());
            WurmVisual.Warm();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && fixedAge < EchoPortalRise.RiseEnd)
                characterMotor.velocity = Vector3.zero;   // no slipping while the body is still rising
            // The state leaves at 1.45 s, after the rise ends at 1.3 s but while the portal is
            // still closing.
            if (isAuthority && fixedAge >= 1.45f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until the rise ends, only Death-priority interrupts can end the state.
            return fixedAge < EchoPortalRise.RiseEnd ? InterruptPriority.Death : InterruptPriority.Any;
        }
    }

    /// <summary>
    /// Plays the portal rise for a model that doesn't go through the spawn state.
    /// </summary>
    public class EchoDisplayIntro : MonoBehaviour
    {
        void OnEnable() { StartCoroutine(Play()); }
        IEnumerator Play()
        {
            // Begin runs a frame after enabling, taking the transform's position at that point.
            yield return null;
            try { EchoPortalRise.Begin(transform, transform.position, GetComponent<CharacterModel>()); }
            catch (Exception e) { EchoProvidencePlugin.Log.LogWarning("display intro: " + e.Message); }
        }
    }

    /// <summary>
    /// Visual-only portal intro: opens a portal at the feet, starts the model below it and eases it up.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class EchoPortalRise : MonoBehaviour
    {
        // The timeline. The portal opens, the model rises until RiseEnd, then the portal closes over
        // CloseDur; Duration ends it.
        internal const float OpenDur = 0.35f;
        /// <summary>
        /// The rise ends here; the close then runs from 1.3 s to 1.3 + 0.45 = 1.75 s, which equals
        /// Duration.
        /// </summary>
        internal const float RiseEnd = 1.3f;
        internal const float CloseDur = 0.45f;
        internal const float Duration = 1.75f;
        // How far down the model starts.
        const float Depth = 3.6f;
        const float PortalDiameter = 4.4f;

        Transform target;
        Vector3 baseLocal;      // the model's local position when the rise began
        CharacterModel cm;      // hidden for the opening beats so nothing shows above the portal
        bool hidden, flashed;

        // The offset is written every LateUpdate after everything else. Last frame's offset is withdrawn
        // first, but only if nothing else has moved the model since, so other writers are kept.
        Vector3 lastSet, lastOff;
        bool applied;
        GameObject portal;
        Vector3 portalScale;     // the portal's authored scale, grown from zero
        float t, depth;

        internal static void Begin(Transform model, Vector3 foot, CharacterModel cm)
        {
            var old = model.GetComponent<EchoPortalRise>();
            // Finishing the old rise first withdraws its offset and hiding right away, so the new
            // rise measures from the plain position.
            if (old) old.Finish();
            var r = model.gameObject.AddComponent<EchoPortalRise>();
            r.target = model;
            r.baseLocal = model.localPosition;
            r.cm = cm;
            EchoProvidencePlugin.Log.LogDebug($"[portal] rise on {model.name} at {foot}");
            r.depth = Depth;
            // hidden makes sure the invisibility count is taken back exactly once.
            if (cm) { cm.invisibilityCount++; r.hidden = true; }
            r.portal = RitualPortal.Spawn(foot);
            // The portal starts at zero scale and LateUpdate grows it back to this authored scale.
            if (r.portal) { r.portalScale = r.portal.transform.localScale; r.portal.transform.localScale = Vector3.zero; }
            Util.PlaySound("Play_nullifier_spawn", model.gameObject);
            // Down 1 places the model the full 3.6 below from the first frame.
            r.Apply(1f);          // taking effect from this frame, not only the next LateUpdate
        }

        void Apply(float down)
        {
            if (!target) return;
            // Last frame's offset is withdrawn only if the model hasn't moved since (within 1e-3);
            // otherwise the current position is taken as the base.
            Vector3 set = applied && (target.position - lastSet).sqrMagnitude < 1e-6f
                ? target.position - lastOff : target.position; // before our own adjustment
            var off = Vector3.down * (depth * down);
            target.position = set + off;
            lastSet = target.position;
            lastOff = off;
            applied = true;
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            // the portal grows open, holds while the model rises, then shrinks shut
            if (portal)
            {
                // At t = 0.175, Ease(0.5) = 0.875 of full size.
                float d = t < OpenDur ? Ease(t / OpenDur)
                    : t < RiseEnd ? 1f : 1f - Ease((t - RiseEnd) / CloseDur);
                portal.transform.localScale = portalScale * Mathf.Max(0f, d);
            }
            // The model stays hidden for the first 0.21 s, while it is at full depth.
            if (t >= 0.21f && hidden && cm) { cm.invisibilityCount--; hidden = false; }
            // The rise runs from 0.21 s to 1.3 s. At t = 0.755, u = 0.5 and the model sits 3.6 ×
            // 0.125 = 0.45 below.
            float u = Mathf.Clamp01((t - 0.21f) / (RiseEnd - 0.21f));
            Apply(1f - Ease(u));
            // Fires once, when the model reaches its resting height.
            if (u >= 1f && !flashed) { flashed = true; Fx.FlashOverlay(cm, 0.5f); Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Appearance", base.gameObject); }
            if (t >= Duration) Finish();
        }

        /// <summary>
        /// Cubic ease-out with the input clamped to 0..1: 0.5 gives 0.875.
        /// </summary>
        static float Ease(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); }

        void Finish()
        {
            if (hidden && cm) { cm.invisibilityCount--; hidden = false; }
            // The offset is removed only if nothing has moved the model since it was written.
            if (target && applied && (target.position - lastSet).sqrMagnitude < 1e-6f) target.position -= lastOff;
            applied = false;
            if (portal) Destroy(portal);
            Destroy(this);
        }
        /// <summary>
        /// Disabling ends the intro, which undoes the offset and hiding and removes the portal.
        /// </summary>
        void OnDisable() { if (this) Finish(); }
    }
}
