/*
 * Writes a one-time diagnostic report to the plugin log, each line tagged by L with a prefix. Run
 * first inspects the given body's model: hitbox groups, child locator entries read by reflection,
 * and an activated copy's animator layers, parameters, clips and which named states each layer
 * has. It then loads each listed projectile prefab and logs its components, speed, ghost,
 * colliders, hitboxes and overlap settings. The model pass and each prefab sit in their own try
 * blocks, so one failure is logged and the rest still runs.
 */
using System;
using System.Linq;
using RoR2; using RoR2.Projectile; using UnityEngine; using UnityEngine.AddressableAssets; using Object=UnityEngine.Object;
namespace EchoProvidencePlayable
{
    // Model/projectile recon, dumped to the plugin log so hitbox placement, clip structure
    // and projectile sizing can be tuned without guessing.
    internal static class Diag
    {
        private static void L(string s) { EchoProvidencePlugin.Log.LogInfo("[diag] " + s); }
        internal static void Run(GameObject origBody)
        {
            try
            {
                // A body without a ModelLocator or model throws here, which the catch below logs
                // before moving on to the projectiles.
                var mdl = origBody.GetComponent<ModelLocator>().modelTransform.gameObject;
                foreach (var hg in mdl.GetComponentsInChildren<HitBoxGroup>(true))
                    foreach (var h in hg.hitBoxes)
                        L($"hitboxgroup {hg.groupName}: {h.name} pos={h.transform.position} lossy={h.transform.lossyScale}");
                var cl = mdl.GetComponent<ChildLocator>();
                if (cl)
                {
                    // The entry array is found by reflection as the first array-typed instance
                    // field, and each entry's name and transform are read by field name; a missing
                    // transform logs as the zero vector.
                    var arr = cl.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .FirstOrDefault(x => x.FieldType.IsArray)?.GetValue(cl) as System.Array;
                    if (arr != null) foreach (var p in arr)
                    {
                        var tr = p.GetType().GetField("transform")?.GetValue(p) as Transform;
                        L($"child {p.GetType().GetField("name")?.GetValue(p)} pos={(tr ? tr.position : Vector3.zero)}");
                    }
                }
                L($"model lossy={mdl.transform.lossyScale}");
                // A copy is activated and its animator updated with zero time so the layer,
                // parameter and state queries below see an initialized animator; the copy is
                // destroyed afterwards.
                var inst = Object.Instantiate(mdl); inst.SetActive(true);
                var anim = inst.GetComponentInChildren<Animator>();
                anim.Update(0f);
                for (int i = 0; i < anim.layerCount; i++) L($"layer {i}: {anim.GetLayerName(i)} w={anim.GetLayerWeight(i)}");
                L("params: " + string.Join(",", anim.parameters.Select(p => p.name + ":" + p.type)));
                var clips = anim.runtimeAnimatorController.animationClips;
                // Distinct drops repeated name-and-length entries.
                L("clips: " + string.Join(", ", clips.Select(c => $"{c.name}({c.length:0.##})").Distinct()));
                // which of these states each layer has
                var states = new[] { "PrimaryStrikeRight", "PrimaryStrikeLeft", "PrimaryWindupRight", "Dash Forward, Loop", "Run", "Sprint", "Idle", "BufferEmpty", "Slash1", "Slash2", "Swing1", "Swing2", "Attack", "Down Slam, Slash", "Counter", "Teleport Out" };
                for (int i = 0; i < anim.layerCount; i++)
                {
                    // The lambda reads li, a copy of the layer index taken for this iteration.
                    int li = i;
                    L($"layer {anim.GetLayerName(i)} has: " + string.Join(",", states.Where(n => anim.HasState(li, Animator.StringToHash(n)))));
                }
                Object.Destroy(inst);
            }
            catch (Exception e) { L("model diag failed " + e); }
            foreach (var path in new[] { "RoR2/DLC4/ReaperBossAssailSlashMalachiteProjectile.prefab", "RoR2/DLC4/Reaper/ReaperAssailSlashProjectile.prefab", "RoR2/DLC4/MalachiteSunderProjectile.prefab", "RoR2/DLC4/LilReaper/BigSlashProjectile.prefab" })
            {
                try
                {
                    // WaitForCompletion blocks until the load finishes; a null result skips the
                    // path without logging.
                    var proj = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
                    if (!proj) continue;
                    L($"PROJ {path} scale={proj.transform.localScale} comps=" + string.Join(",", proj.GetComponents<Component>().Select(c => c.GetType().Name)));
                    var ps = proj.GetComponent<ProjectileSimple>();
                    if (ps) L($"  simple speed={ps.desiredForwardSpeed} life={ps.lifetime}");
                    var pc = proj.GetComponent<ProjectileController>();
                    var ghost = pc ? pc.ghostPrefab : null;
                    // When no ghost prefab is set directly, it falls back to loading the ghost by
                    // address, provided the key is valid.
                    if (!ghost && pc && pc.ghostPrefabAddress != null && pc.ghostPrefabAddress.RuntimeKeyIsValid())
                        ghost = Addressables.LoadAssetAsync<GameObject>(pc.ghostPrefabAddress.RuntimeKey).WaitForCompletion();
                    // Only the first 12 transforms, including inactive ones, are listed, each with
                    // its local scale.
                    if (ghost) L($"  ghost {ghost.name} scale={ghost.transform.localScale} children={string.Join(",", ghost.GetComponentsInChildren<Transform>(true).Take(12).Select(t => t.name + t.localScale))}");
                    foreach (var col in proj.GetComponentsInChildren<Collider>(true))
                        L($"  col {col.GetType().Name} on {col.name} bounds-ish lossy={col.transform.lossyScale} trigger={col.isTrigger}");
                    foreach (var hb in proj.GetComponentsInChildren<HitBox>(true))
                        L($"  hitbox {hb.name} lossy={hb.transform.lossyScale}");
                    var ov = proj.GetComponent<ProjectileOverlapAttack>();
                    if (ov) L($"  overlap dmgCoef={ov.damageCoefficient} resetInterval={ov.resetInterval} impact={(ov.impactEffect ? ov.impactEffect.name : "-")}");
                }
                catch (Exception e) { L("proj diag failed " + path + " " + e.Message); }
            }
        }
    }
}
