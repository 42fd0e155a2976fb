using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// The tracking indicator in the body's palette: the blue or lunar copy replaces the green one
    /// once the skin is known (Start), before the tracker's own Start takes its prefab.
    /// </summary>
    [DefaultExecutionOrder(-1)]
    public class EchoTrackerTint : MonoBehaviour
    {
        internal static GameObject blueIndicator, lunarIndicator;

        void Start()
        {
            var tracker = GetComponent<HuntressTracker>();
            var pal = Fx.For(GetComponent<CharacterBody>());
            var ind = pal == Fx.Blue ? blueIndicator : pal == Fx.Lunar ? lunarIndicator : null;
            if (tracker && ind) tracker.trackingPrefab = ind;
        }
    }
}
