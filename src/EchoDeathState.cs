/*
 * A death state that swaps the normal death animation for a charge pose and a temporary overlay
 * that strengthens over 0.55 s, slowing the body meanwhile. At 0.55 s the body shatters. The
 * shatter plays explosion effects at the model's centre, leaves a fading clone, bursts shards over
 * the model's bounds and destroys the model.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable;

// Death plays a charge-up under a growing overlay, then the body shatters into shards and leaves a fading afterimage.
public class EchoDeathState : GenericCharacterDeath
{
    const float ShatterAt = 0.55f;
    bool shattered;
    CharacterModel model;

    protected override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
    {
        PlayCrossfade("FullBody, Override", "FinalCharge, Start", 0.1f);
    }

    protected override void CreateDeathEffects()
    {
        // The model is looked up here for the overlay. Shatter reads cachedModelTransform
        // directly.
        model = cachedModelTransform ? cachedModelTransform.GetComponent<CharacterModel>() : null;
        Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", gameObject);
        if (model)
        {
            var oi = TemporaryOverlayManager.AddOverlay(model.gameObject);
            oi.duration = ShatterAt;
            oi.animateShaderAlpha = true;
            // Overlay alpha eases from 0.2 to 1 across the 0.55 s, and the overlay removes itself
            // when done.
            oi.alphaCurve = AnimationCurve.EaseInOut(0f, 0.2f, 1f, 1f);
            oi.destroyComponentOnEnd = true;
            oi.originalMaterial = Fx.overlayMat;
            oi.AddToCharacterModel(model);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Velocity shrinks by 15% each fixed step until the shatter, so after 10 steps it is about
        // 0.2 of its start.
        if (characterMotor && fixedAge < ShatterAt) characterMotor.velocity *= 0.85f;
        if (!shattered && fixedAge >= ShatterAt) Shatter();
    }

    void Shatter()
    {
        shattered = true;
        // A 2-unit box at the body's core is the fallback. When enabled skinned renderers exist,
        // the bounds instead cover all of them.
        var bounds = new Bounds(characterBody ? characterBody.corePosition : transform.position, Vector3.one * 2f);
        if (cachedModelTransform)
        {
            bool first = false;
            foreach (var smr in cachedModelTransform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!smr.enabled) continue;
                if (!first) { bounds = smr.bounds; first = true; }
                else bounds.Encapsulate(smr.bounds);
            }
        }
        var c = bounds.center;

        Util.PlaySound("Play_Boss_Providence_MalachiteMine_Explode", gameObject);
        Util.PlaySound("Play_Boss_Providence_Primary_Desperation_Vanish", gameObject);
        Fx.Spawn(Fx.smashExplosion, c, Quaternion.identity);
        Fx.Spawn(Fx.blinkOut, c, Quaternion.identity);
        EchoProvidencePlugin.Shake(c, 1.2f, 0.3f, 30f);

        // The clone is created before DestroyModel because it bakes its meshes from the model that
        // is still present.
        if (characterBody) EchoAfterimage.CreateFading(characterBody); // fading residue where she vanished

        DeathShards.Burst(bounds, 46);
        DestroyModel();
    }
}
