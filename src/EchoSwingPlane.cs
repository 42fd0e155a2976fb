/*
 * Adds a timed lean to the right upper arm and a twist to the chest on top of the animated pose
 * each frame. Execution order 200 puts its LateUpdate after the animator has written the pose.
 * Play starts a run, and LateUpdate applies a smoothed envelope until the duration ends.
 */
using System.Linq;
using UnityEngine;

namespace EchoProvidencePlayable
{
    // Swing tilt: rotates the arm about the body's forward axis and twists the chest
    // on top of the animated pose, keeping the shoulder in place.
    [DefaultExecutionOrder(200)]
    public class EchoSwingPlane : MonoBehaviour
    {
        private Transform arm, chest, root;
        private float start, dur, angle, twist;
        private bool active;
        /// <summary>
        /// NaN means the tilt passed to Play is used; any other value overrides it.
        /// </summary>
        internal static float TestAngle = float.NaN;

        private void Awake()
        {
            Transform[] all = GetComponentsInChildren<Transform>(true);
            // Bones are found by name; without the arm Play does nothing, while the chest is
            // optional.
            arm = all.FirstOrDefault(t => t.name == "upperarm_r");
            chest = all.FirstOrDefault(t => t.name == "spine_03");
            root = transform;
        }

        public void Play(float duration, float tilt, float chestTwist)
        {
            if (!arm)
            {
                return;
            }
            start = Time.time;
            dur = Mathf.Max(0.1f, duration);
            angle = float.IsNaN(TestAngle) ? tilt : TestAngle;
            twist = chestTwist;
            active = true;
        }

        private void LateUpdate()
        {
            if (!active)
            {
                return;
            }
            float t = (Time.time - start) / dur;
            if (t >= 1f)
            {
                active = false;
                return;
            }
            // The envelope ramps up over the first 12% and down over the last 25%, then is
            // smoothstepped: at t = 0.06 it is 0.5, and at t = 0.5 it is 1.
            float e = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((1f - t) / 0.25f);
            e = e * e * (3f - 2f * e);
            Vector3 axis = root.forward;
            if (chest)
            {
                // The chest twist also follows a sine over the whole run, so it peaks at the
                // midpoint, turning about world up.
                chest.rotation = Quaternion.AngleAxis(twist * e * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI), Vector3.up) * chest.rotation;
            }
            Vector3 pos = arm.position;
            arm.rotation = Quaternion.AngleAxis(angle * e, axis) * arm.rotation;
            arm.position = pos;
        }
    }
}
