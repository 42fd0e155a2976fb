using RoR2;
using UnityEngine;
namespace EchoProvidencePlayable
{
    // Identity marker component.
    public class EchoProvPlayerMarker : MonoBehaviour { }
}
