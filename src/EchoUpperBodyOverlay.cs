/*
 * Plays a named clip from the animator's own controller on the upper body, over the animator's
 * pose, while root, pelvis and legs keep their animated pose. Awake gathers the kept bones from
 * the ChildLocator. Play picks the clip and starts a run, and Stop begins an early blend-out. Each
 * LateUpdate saves the kept bones and the animator's upper-body pose, samples the clip onto the
 * whole rig, restores the kept bones, and blends the upper bones between the two poses by weight.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace EchoProvidencePlayable
{
    public class EchoUpperBodyOverlay : MonoBehaviour
    {
        private Animator animator;
        /// <summary>
        /// Pelvis and root bones plus each thigh and everything below it.
        /// </summary>
        private readonly List<Transform> keep = new List<Transform>();
        private Vector3[] pos, aPos;
        private Quaternion[] rot, aRot;
        // bones sampled from the clip: every skinned bone not kept from locomotion
        private Transform[] upper;
        private AnimationClip clip;
        private float start, dur, portion;
        private float stopAt = -1f;
        private bool active;
        private Dictionary<string, AnimationClip> clips;
        private float frozenT;
        private const float BlendIn = 0.06f, BlendOutDur = 0.28f;

        private void Awake()
        {
            animator = GetComponentInChildren<Animator>();
            ChildLocator locator = GetComponent<ChildLocator>();
            // Without a ChildLocator nothing is kept, and LateUpdate then never applies the
            // overlay.
            if (!locator) { return; }
            string[] torso = { "Root", "Root2", "Pelvis" };
            foreach (string n in torso)
            {
                Transform t = locator.FindChild(n);
                if (t && !keep.Contains(t))
                {
                    keep.Add(t);
                }
            }
            string[] thighs = { "ThighL", "ThighR" };
            foreach (string t in thighs)
            {
                Transform thigh = locator.FindChild(t);
                if (thigh)
                {
                    foreach (Transform bone in thigh.GetComponentsInChildren<Transform>(true))
                    {
                        if (!keep.Contains(bone))
                        {
                            keep.Add(bone);
                        }
                    }
                }
            }
            // Sized once, as the kept set does not change after Awake.
            pos = new Vector3[keep.Count];
            rot = new Quaternion[keep.Count];
        }

        public void Play(string clipName, float duration, float clipPortion)
        {
            if (!animator || !animator.runtimeAnimatorController)
            {
                return;
            }
            // The name lookup is built on the first Play; for duplicate names the first clip is
            // kept.
            if (clips == null)
            {
                clips = new Dictionary<string, AnimationClip>();
                foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips)
                {
                    if (c && !clips.ContainsKey(c.name))
                    {
                        clips[c.name] = c;
                    }
                }
            }
            // On a miss TryGetValue leaves clip null, so LateUpdate skips the overlay, although
            // active is left as it was.
            if (!clips.TryGetValue(clipName, out clip))
            {
                return;
            }
            start = Time.time;
            dur = Mathf.Max(0.05f, duration);
            // Portion scales how much of the clip is spread over the duration: a 2 s clip with
            // portion 0.5 samples 0 to 1 s.
            portion = clipPortion;
            active = true;
            // A new Play cancels any pending Stop.
            stopAt = -1f;
        }

        // begin the end blend from wherever the in-ramp has got to
        public void Stop()
        {
            // Ignored when idle, when already stopping, or when an ended clip is already easing out.
            if (!active || stopAt >= 0f || Time.time - start >= dur)
            {
                return;
            }
            stopAt = Time.time;
            frozenT = Mathf.Clamp01((Time.time - start) / dur);
        }

        private void LateUpdate()
        {
            if (!active || !clip || !animator || keep.Count == 0)
            {
                return;
            }
            if (upper == null)
            {
                HashSet<Transform> keepSet = new HashSet<Transform>(keep);
                // Built on the first active frame: every distinct bone of every skinned mesh that
                // is not kept.
                upper = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(r => r.bones).Where(x => x && !keepSet.Contains(x)).Distinct().ToArray();
                aPos = new Vector3[upper.Length];
                aRot = new Quaternion[upper.Length];
            }
            float now = Time.time - start;
            float t = now / dur;
            float weight;
            if (stopAt >= 0f)
            {
                // e runs from 0 to 1 over 0.28 s after Stop, and the overlay ends when it reaches
                // 1.
                float e = (Time.time - stopAt) / BlendOutDur;
                if (e >= 1f) { active = false; stopAt = -1f; return; }
                t = Mathf.Min(t, 1f);
                // Stopping at now = 0.03 caps the weight at the 0.5 blend-in value, and the
                // smoothstep out curve then pulls it to zero.
                weight = Mathf.Min(Mathf.Clamp01(now / BlendIn),
                    1f - e * e * (3f - 2f * e));   // out curve bounds the running in-envelope
            }
            else if (t < 1f)
            {
                weight = Mathf.Clamp01(now / BlendIn);
            }
            else
            {
                // After a natural end the clip holds its last frame, since t is clamped when
                // sampling, while the weight eases to zero over 0.28 s.
                float o = (now - dur) / BlendOutDur;
                if (o >= 1f) { active = false; return; }
                weight = 1f - o * o * (3f - 2f * o);
            }
            // Kept bones are saved before sampling because SampleAnimation writes every bone the
            // clip animates.
            for (int i = 0; i < keep.Count; i++)
            {
                pos[i] = keep[i].localPosition;
                rot[i] = keep[i].localRotation;
            }
            for (int i = 0; i < upper.Length; i++)
            {
                aPos[i] = upper[i].localPosition;
                aRot[i] = upper[i].localRotation;
            }
            // SampleAnimation overwrites the upper bones, so aPos and aRot hold the animator's
            // pose for the blend below.
            clip.SampleAnimation(animator.gameObject, Mathf.Clamp01(t) * clip.length * portion);
            for (int i = 0; i < keep.Count; i++)
            {
                keep[i].localPosition = pos[i];
                keep[i].localRotation = rot[i];
            }
            // At full weight the sampled pose is left as it is.
            if (weight < 0.999f)   // blend between the animator's pose and the sampled clip pose
            {
                for (int i = 0; i < upper.Length; i++)
                {
                    upper[i].localRotation = Quaternion.Slerp(aRot[i], upper[i].localRotation, weight);
                    upper[i].localPosition = Vector3.Lerp(aPos[i], upper[i].localPosition, weight);
                }
            }
        }
    }
}
