// Stand-in for the game's assets (namespace RoR2): blank placeholders, registered by address, holding
// just the components and child names that the plug-in reads (no art).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class Assets
    {
        internal static IEnumerable<GameObject> GameBodies() { yield break; }
    }
}
