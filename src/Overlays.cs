/*
 * Adds two animation tweaks to a character model. EchoAirOverlay runs in LateUpdate after the
 * animator has posed the skeleton. It snapshots every skinned bone, then either rebuilds an
 * airborne pose from the idle clip plus vertical-speed-driven bends, or applies a short knee dip
 * after landing. The airborne result is blended against the snapshot by a weight that fades in
 * while airborne and drops fast when a skill owns the body. EchoWalkSpeed multiplies the
 * animator's walkSpeed float by a config factor whenever another writer changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

/// <summary>Aerial posture overlaid after the animator: samples the idle clip, then bends chest, legs and arms by
/// vertical speed (rising vs falling), plus a short landing bob. Steps aside while a body skill state or a
/// full-body skill animation owns the pose.</summary>
[DefaultExecutionOrder(-50)]
public class EchoAirOverlay : MonoBehaviour
{
    private Animator animator;
    private CharacterModel model;
    private CharacterBody body;
    private Transform[] bones;
    private Vector3[] pos;
    private Quaternion[] rot;
    private AnimationClip idleClip;
    private Transform thighL, thighR, calfL, calfR, footL, footR, chest, pelvis, armL, armR;
    private float weight, airTime;
    /// <summary>
    /// landT starts far above LandDur (0.22), so no landing dip plays until a real landing resets
    /// it to zero.
    /// </summary>
    private float landWeight, landT = 99f; private bool wasAirborne;
    /// <summary>
    /// FadeIn 0.07 gives a rate of about 14.3 per second, so weight climbs from 0 to 1 in 0.07
    /// seconds; FadeOut takes 0.10 seconds.
    /// </summary>
    private const float FadeIn = 0.07f, FadeOut = 0.10f, LandDur = 0.22f;
    private bool loggedAir;

    // root bones whose local position is never blended
    private readonly HashSet<Transform> keepPos = new();
    /// <summary>
    /// Stays -1 when the controller has no layer by that name, and SkillOwnsBody then checks only
    /// the entity state machine.
    /// </summary>
    private int fullBodyLayer = -1;

    private void Start() // Awake can beat the model mount
    {
        animator = GetComponentInChildren<Animator>(); model = GetComponent<CharacterModel>(); body = model ? model.body : null;
        // With no animator or controller the component disables itself, and LateUpdate never runs.
        if (!animator || !animator.runtimeAnimatorController) { enabled = false; return; }
        idleClip = animator.runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == "idle");
        fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
        // Collects bones from all skinned meshes, inactive ones included, without duplicates; pos
        // and rot are filled in the same order.
        bones = GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones).Where(b => b).Distinct().ToArray();
        pos = new Vector3[bones.Length]; rot = new Quaternion[bones.Length];
        var cl = GetComponent<ChildLocator>();
        Transform F(string n) => cl ? cl.FindChild(n) : null;
        foreach (var n in new[] { "Root", "Root2" }) { var g = F(n); if (g) keepPos.Add(g); }
        thighL = F("ThighL"); thighR = F("ThighR"); calfL = F("CalfL"); calfR = F("CalfR"); footL = F("FootL"); footR = F("FootR");
        chest = F("Chest"); pelvis = F("Pelvis"); armL = F("UpperArmL"); armR = F("UpperArmR");
        // Both thighs are required; every other bone may be null because Bend and the arm loop
        // skip null transforms.
        if (!thighL || !thighR) enabled = false;
        EchoProvidencePlugin.Log.LogInfo($"[air] start idle={(idleClip ? idleClip.name : "null")} fbLayer={fullBodyLayer} thigh={(thighL ? thighL.name : "null")}/{(thighR ? thighR.name : "null")} calf={(calfL ? calfL.name : "null")} pelvis={(pelvis ? pelvis.name : "null")} enabled={enabled}");
    }

    private static readonly int BufferEmpty = Animator.StringToHash("BufferEmpty");
    private static readonly string[] SkillStates = { "PrimaryStrikeRight", "PrimaryStrikeLeft", "PrimaryWindupRight",
        "Dash Forward, Enter", "Dash Forward, Loop", "Dash Forward, Exit", "Down Slam, Slash", "Down Slam, Smash", "Down Slam, Exit", "Down Slam, Recovery",
        "Teleport In", "Teleport Out", "Teleport In, Smash", "FinalCharge, Start", "FinalCharge, Pulse", "Summon Clone, Start", "Summon Clone, Exit" };
    /// <summary>
    /// Used only for the airborne log line; unknown hashes print as their number.
    /// </summary>
    private string StateName(int h)
    {
        if (h == BufferEmpty) return "BufferEmpty";
        foreach (var s in SkillStates) if (Animator.StringToHash(s) == h) return s;
        return h.ToString();
    }
    private static HashSet<int> skillHashes;
    private EntityStateMachine bodyEsm;
    /// <summary>
    /// True when the Body state machine runs anything but GenericCharacterMain, when the full-body
    /// layer plays a listed skill state, or when that layer is transitioning into one.
    /// </summary>
    private bool SkillOwnsBody()
    {
        // The lookup is retried on each call until it finds the machine, then cached.
        if (!bodyEsm && body) bodyEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        if (bodyEsm && bodyEsm.state != null && bodyEsm.state is not GenericCharacterMain) return true; // any body state other than the main one
        if (fullBodyLayer < 0) return false;
        // Static, so one hash set is built lazily and shared by all overlays.
        if (skillHashes == null) skillHashes = new HashSet<int>(SkillStates.Select(Animator.StringToHash));
        var cur = animator.GetCurrentAnimatorStateInfo(fullBodyLayer).shortNameHash;
        if (skillHashes.Contains(cur)) return true;
        if (animator.IsInTransition(fullBodyLayer)) return skillHashes.Contains(animator.GetNextAnimatorStateInfo(fullBodyLayer).shortNameHash);
        return false;
    }

    /// <summary>
    /// Rotates the bone about a world axis, choosing the sign so the tip moves toward the given
    /// direction: if +deg would carry the tip against it (dot below zero), -deg is used. Callers
    /// pass magnitudes, since angles of 0.01 or less do nothing.
    /// </summary>
    private static void Bend(Transform t, Vector3 tip, Vector3 axis, float deg, Vector3 toward)
    {
        if (!t || deg <= 0.01f) return;
        Vector3 v = tip - t.position; if (v.sqrMagnitude < 1e-6f) return;
        if (Vector3.Dot(Quaternion.AngleAxis(deg, axis) * v - v, toward) < 0f) deg = -deg;
        t.rotation = Quaternion.AngleAxis(deg, axis) * t.rotation;
    }
    // the farthest child or grandchild of the bone, so bends follow the limb's direction
    private static Vector3 Tip(Transform t)
    {
        // A bone without children yields its own position, making Bend's vector zero so it skips.
        if (!t) return Vector3.zero;
        Transform best = null; float bd = 0f;
        foreach (Transform c in t)
        {
            float d = (c.position - t.position).sqrMagnitude; if (d > bd) { bd = d; best = c; }
            foreach (Transform g in c) { float e = (g.position - t.position).sqrMagnitude; if (e > bd) { bd = e; best = g; } }
        }
        return best ? best.position : t.position;
    }
    private static void Rot(Transform t, Vector3 axis, float deg) { if (t) t.rotation = Quaternion.AngleAxis(deg, axis) * t.rotation; }

    /// <summary>
    /// Order matters: track airborne time, decide blocking, move the weight, snapshot the animated
    /// pose, bend, then blend back.
    /// </summary>
    private void LateUpdate()
    {
        if (!body || !body.characterMotor || bones == null) return;
        CharacterMotor cm = body.characterMotor;
        bool airborne = !cm.isGrounded;
        if (airborne && !wasAirborne) { airTime = 0f; loggedAir = false; }
        if (!airborne && wasAirborne && airTime > 0.25f) landT = 0f; // short hops get no landing bob
        wasAirborne = airborne;
        airTime += Time.deltaTime; landT += Time.deltaTime;
        bool blocked = SkillOwnsBody();
        float target = (airborne) && !blocked ? 1f : 0f;
        float rate = target > weight ? 1f / FadeIn : 1f / FadeOut;
        if (blocked) rate = 20f; // someone else's pose — blend out now instead of mutilating it
        // At 60 fps, fading in from 0 adds about 0.24 per frame, reaching 1 in five frames.
        weight = Mathf.MoveTowards(weight, target, rate * Time.deltaTime);
        if (airborne && airTime > 0.15f && !loggedAir) { loggedAir = true; EchoProvidencePlugin.Log.LogInfo($"[air] airborne w={weight:0.00} blocked={blocked} vy={cm.velocity.y:0.0} fb={(fullBodyLayer >= 0 ? StateName(animator.GetCurrentAnimatorStateInfo(fullBodyLayer).shortNameHash) : "-")} esm={bodyEsm?.state?.GetType().Name}"); }
        // Sine hump over LandDur: 0 at touchdown, 1 at 0.11 seconds, back to 0 at 0.22 seconds.
        float lw = (!airborne && !blocked && landT < LandDur) ? Mathf.Sin(Mathf.Clamp01(landT / LandDur) * Mathf.PI) : 0f;
        if (weight <= 0.001f && lw <= 0.001f) return;
        // This snapshot is the animator's own pose, which the blend below falls back to.
        for (int i = 0; i < bones.Length; i++) { pos[i] = bones[i].localPosition; rot[i] = bones[i].localRotation; }
        var right = body.transform.right; var forward = body.transform.forward;
        // Right is rebuilt from the horizontal facing, so bends pivot about the direction the body
        // faces.
        if (body.characterDirection) { forward = body.characterDirection.forward; right = Vector3.Cross(Vector3.up, forward).normalized; }
        float keep = weight;
        if (weight > 0.001f) // rising/falling curve: vel.y up → progress toward rise pose, down → toward fall pose
        {
            // Sampling idle at time 0 replaces the animator's pose, so the bends start from a
            // fixed base.
            if (idleClip) idleClip.SampleAnimation(animator.gameObject, 0f);
            // R is at least 8, so weak jumpers still get a full rise range.
            float vy = cm.velocity.y; float R = Mathf.Max(8f, body.jumpPower);
            // rising: 0.55 at full jump speed up to 1.0 at the apex; falling: 1.0 easing to 0.3 as the fall speeds up
            float rp = vy > 0f ? Mathf.Lerp(0.55f, 1f, 1f - Mathf.Clamp01(vy / R)) : Mathf.Lerp(1f, 0.30f, Mathf.Clamp01(-vy / 18f));
            // Example: vy = -9 gives fd 0.5, ru 0 and rp 0.65, so the arms drop 27.5 degrees and
            // spread 37.5.
            float ru = Mathf.Clamp01(vy / R), fd = Mathf.Clamp01(-vy / 18f);
            Vector3 up = Vector3.up;
            Bend(chest, chest ? chest.position + up : Vector3.zero, right, 22f * rp, forward);
            // Left leg bends harder than the right (80/120 against 50/95): thighs swing forward,
            // calves back and feet down.
            Bend(thighL, Tip(thighL), right, 80f * rp, forward); Bend(calfL, Tip(calfL), right, 120f * rp, -forward); Bend(footL, Tip(footL), right, 30f * rp, -up);
            Bend(thighR, Tip(thighR), right, 50f * rp, forward); Bend(calfR, Tip(calfR), right, 95f * rp, -forward); Bend(footR, Tip(footR), right, 25f * rp, -up);
            float bUp = 45f * ru, bDn = 55f * fd, bOut = 20f + 35f * fd;
            foreach (Transform a in new[] { armL, armR }) if (a && chest)
            {
                // Points from the chest toward the arm's own side, so the spread bend swings each
                // arm away from the midline.
                Vector3 inward = Vector3.Project(a.position - chest.position, right).normalized;
                // Bends under half a degree are skipped, so rising and falling bends apply only in
                // their own direction.
                if (bUp > 0.5f) Bend(a, Tip(a), right, bUp, -forward);
                if (bDn > 0.5f) Bend(a, Tip(a), right, bDn, forward);
                Bend(a, Tip(a), forward, bOut, inward);
            }
        }
        else // landing bob: dip the pelvis and bend the knees, then settle back up
        {
            // At peak lw the pelvis drops 0.35 units scaled by the body's vertical scale.
            if (pelvis) pelvis.position += Vector3.down * (0.35f * lw * body.transform.lossyScale.y * (body.radius > 0f ? 1f : 1f));
            Bend(chest, chest ? chest.position + Vector3.up : Vector3.zero, right, 14f * lw, forward);
            Bend(thighL, Tip(thighL), right, 40f * lw, forward); Bend(calfL, Tip(calfL), right, 70f * lw, -forward);
            Bend(thighR, Tip(thighR), right, 40f * lw, forward); Bend(calfR, Tip(calfR), right, 70f * lw, -forward);
            _ = body.modelLocator && body.modelLocator.modelBaseTransform;
            // The landing dip is applied at full strength, with no blend toward the snapshot.
            keep = 1f;
        }
        if (keep < 0.999f)
        {
            // Partial weight: rotations and positions are interpolated from the snapshot toward
            // the bent pose, and pinned roots keep their snapshot position.
            for (int i = 0; i < bones.Length; i++) { var b = bones[i]; b.localRotation = Quaternion.Slerp(rot[i], b.localRotation, keep); b.localPosition = keepPos.Contains(b) ? pos[i] : Vector3.Lerp(pos[i], b.localPosition, keep); }
        }
        else
            foreach (Transform b in keepPos) { int i = Array.IndexOf(bones, b); if (i >= 0) b.localPosition = pos[i]; } // pinned bones keep their animated position
    }
}

/// <summary>Scales the Animator "walkSpeed" parameter by the configured factor, running after the animator's own writers.</summary>
[DefaultExecutionOrder(1000)]
public class EchoWalkSpeed : MonoBehaviour
{
    private static readonly int WalkSpeed = Animator.StringToHash("walkSpeed");
    private Animator animator;
    /// <summary>
    /// NaN never equals any float, so the first valid reading is always scaled.
    /// </summary>
    private float lastWritten = float.NaN;
    private void Start() => animator = GetComponentInChildren<Animator>(); // Awake can beat the model mount
    private void Update() // scale the value the game computed, once per change
    {
        if (!animator) return;
        float cur = animator.GetFloat(WalkSpeed);
        // A reading equal to the last written value means no other writer has changed it, so it is
        // not multiplied twice.
        if (cur == lastWritten || float.IsNaN(cur) || float.IsInfinity(cur)) return;
        // With factor 1.5, a game value of 4 becomes 6, and 50 becomes 75, which the clamp cuts to
        // 60.
        lastWritten = Mathf.Clamp(cur * EchoProvidencePlugin.cWalkAnimSpeed.Value, 0f, 60f);
        animator.SetFloat(WalkSpeed, lastWritten);
    }
}
