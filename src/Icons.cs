using System.Collections.Generic;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>skill and buff icons; the art is missing, so each key gets a blank sprite, made once</summary>
    internal static class Icons
    {
        static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        internal static Sprite Get(string key)
        {
            if (made.TryGetValue(key, out var s)) return s;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "texEchoIcon_" + key };
            return made[key] = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
        }
    }
}
