using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// The Echo's skins: 0 default (green), 1 Bulwark (blue, gold corruption), 2 Brother (lunar,
    /// lunar shards). The pieces are grown inactive under the model and the skin activates them;
    /// Fx.For picks the palette from the same index.
    /// </summary>
    internal static class Skins
    {
        static readonly (string name, string tok, string text)[] skins = {
            ("Default", "SKIN_DEFAULT", "Default"),
            ("Bulwark", "SKIN_MASTERY", "Bulwark"),
            ("Brother", "SKIN_BROTHER", "Brother") };

        internal static void Build(GameObject model, GameObject display)
        {
            foreach (var s in skins) LanguageAPI.Add(EchoProvidencePlugin.TOK + s.tok, s.text);
            Make(model);
            if (display) Make(display);
        }

        static void Make(GameObject m)
        {
            // pieces tagged with the skin that shows them; unique names keep their paths apart
            var pieces = GuardianCorruption.Grow(m.transform).Select(g => (g, skin: 1))
                .Concat(Shards(m.transform).Select(g => (g, skin: 2))).ToList();
            for (int i = 0; i < pieces.Count; i++) { pieces[i].g.name += "_" + i; pieces[i].g.SetActive(false); }
            var cm = m.GetComponent<CharacterModel>();
            var msc = m.GetComponent<ModelSkinController>() ?? m.AddComponent<ModelSkinController>();
            msc.skins = skins.Select((s, i) =>
            {
                var d = ScriptableObject.CreateInstance<SkinDef>();
                d.name = "EchoSkin" + s.name;
                d.nameToken = EchoProvidencePlugin.TOK + s.tok;
                d.unlockableDef = !Unlocks.Enabled ? null : i == 1 ? Unlocks.Mastery : i == 2 ? Unlocks.Memento : null;
                d.rootObject = m;
                if (cm) d.rendererInfos = cm.baseRendererInfos;
                d.gameObjectActivations = pieces.Select(p => new SkinDef.GameObjectActivation { gameObject = p.g, shouldActivate = p.skin == i }).ToArray();
                return d;
            }).ToArray();
            EchoProvidencePlugin.Log.LogInfo($"[skin] {m.name}: {msc.skins.Length} skins, {pieces.Count} pieces");
        }

        // Brother's lunar shards: bone, direction in the model's (+180 Y) space, length
        static readonly (string bone, Vector3 dir, float len)[] spots = {
            ("head", new Vector3(0f, 1f, -.3f), .7f),
            ("clavicle_l", new Vector3(-.6f, 1f, -.3f), .6f),
            ("clavicle_r", new Vector3(.6f, 1f, -.3f), .6f),
            ("spine_04", new Vector3(-.4f, .5f, -1f), .8f),
            ("spine_04", new Vector3(.4f, .5f, -1f), .8f) };

        static List<GameObject> Shards(Transform root)
        {
            var made = new List<GameObject>();
            var prefab = LunarShard.Prefab();
            if (!prefab) return made;
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var (bone, dir, len) in spots)
            {
                var b = all.FirstOrDefault(t => t.name == bone);
                if (!b) continue;
                // the shard's long axis (Align turns it onto Z) along dir, its base on the bone
                var w = root.rotation * Quaternion.Euler(0f, 180f, 0f) * dir.normalized;
                var go = Object.Instantiate(prefab, b.position + w * len * 0.5f, Quaternion.LookRotation(w) * LunarShard.Align);
                go.name = "EchoLunarShard";
                go.transform.SetParent(b, true);
                go.transform.localScale = Vector3.one * (len / LunarShard.Length / Mathf.Max(0.0001f, Mathf.Abs(b.lossyScale.x)));
                made.Add(go);
            }
            return made;
        }
    }

    /// <summary>the gold of the Bulwark's corruption</summary>
    internal static class GoldHorn
    {
        static Material mat;
        static bool tried;
        internal static Material Mat()
        {
            if (tried) return mat;
            tried = true;
            mat = EchoProvidencePlugin.Load<Material>("RoR2/Base/Titan/matTitanGold.mat");
            return mat;
        }
    }
}
