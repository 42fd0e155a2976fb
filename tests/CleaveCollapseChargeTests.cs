/*
 * Drives the survivor's utility dash and its three special variants through Game's simulated run,
 * then checks hit coefficients, roots, damage sources and log lines against the plugin's config
 * values. Start loads the game, grants the character, Deluge and Meteor unlocks, and returns the
 * first user's body; Foe places enemies on the ground plane, and Coefs turns each recorded hit
 * into a coefficient of the caster's damage. Each check sits after a Game.Tick whose length is
 * built from the same config values the skills read, so changing a default moves the timing with
 * it.
 */
using System;
using System.Linq;
using EchoProvidencePlayable;
using RoR2;
using UnityEngine;
using Xunit;
using static EchoProvidencePlayable.EchoProvidencePlugin;

// Utility Ghastly Cleave, special Collapse and the charged alternates Malachite Deluge and Malachite Meteor.
public class CleaveCollapseChargeTests
{
    /// <summary>
    /// The last NewRun argument picks the special variant: 0 gives Collapse, 1 Deluge and 2 Meteor,
    /// as the tests below use them.
    /// </summary>
    static CharacterBody Start(int special = 0)
    {
        Game.Load();
        foreach (var u in new[] { Unlocks.Character, Unlocks.Deluge, Unlocks.Meteor }) Game.Profile.GrantUnlockable(u);
        return Game.NewRun(0, 0, 0, 0, special).users[0].master.GetBody();
    }
    static CharacterBody Foe(float x, float z) => Game.Enemy(Run.instance, new Vector3(x, 0f, z));
    // Damage coefficients of the hits on a victim, in order.
    static float[] Coefs(CharacterBody me, CharacterBody victim) => Game.HitsOn(victim).Select(h => (float)Math.Round(h.damageInfo.damage / me.damage, 3)).ToArray();
    // The charge sphere (Deluge) or marked area (Meteor): its scale is the diameter.
    static Transform Sphere() => UnityEngine.Object.FindObjectsOfType<GameObject>().Single(g => g.name.StartsWith("EchoDelugeSphere")).transform;
    /// <summary>
    /// Only a held state is pushed here; the charge tests depend on the skill letting go by itself
    /// after full charge rather than on a release.
    /// </summary>
    static void Hold(CharacterBody me, float seconds) { me.inputBank.skill4.PushState(true); Game.Tick(seconds); }

    [Fact]
    public void Ghastly_Cleave_dashes_through_cuts_and_roots_then_the_Echo_cleaves_the_path()
    {
        var me = Start();
        var foe = Foe(0f, 10f);
        var aside = Foe(9f, 10f);
        // Aiming one unit along +z sends the dash toward foe at z = 10, while aside at x = 9 stays
        // off the path.
        Game.Aim(me, me.inputBank.aimOrigin + Vector3.forward);
        Game.Press(me, 2);
        Game.Tick(EchoCleave.DashDuration + 0.1f);
        // The feet may stop up to 1.5 units past the configured distance, and no shorter.
        Assert.InRange(me.footPosition.z, cDashDistance.Value, cDashDistance.Value + 1.5f);
        // Exactly one contact hit so far: the Echo's cut comes only after cCleaveEchoDelay.
        Assert.Equal(new[] { cCleaveContactDamage.Value }, Coefs(me, foe));
        Assert.Equal(DamageSource.Utility, Game.HitsOn(foe).Single().damageInfo.damageType.damageSource);
        Assert.True(foe.HasBuff(RoR2Content.Buffs.Entangle));

        Game.Tick(cCleaveEchoDelay.Value);
        Assert.Equal(new[] { cCleaveContactDamage.Value, cCleaveEchoDamage.Value }, Coefs(me, foe));
        Assert.Empty(Game.HitsOn(aside));
        // The length in the log is formatted with one decimal, so it must equal the configured
        // dash distance to that precision.
        Assert.True(Game.Logged($"Echo cleave: len={cDashDistance.Value:0.0} hits=1"));
    }

    [Fact]
    public void The_dash_roots_whom_it_cuts_until_the_Echo_has_struck()
    {
        var me = Start();
        var foe = Foe(0f, 6f);
        Game.Press(me, 2);
        // Ticking 0.2 s past the Echo delay and then 0.4 s more brackets the end of the root:
        // still rooted at the first check, free at the second.
        Game.Tick(cCleaveEchoDelay.Value + 0.2f);
        Assert.True(foe.HasBuff(RoR2Content.Buffs.Entangle));
        Game.Tick(0.4f);
        Assert.False(foe.HasBuff(RoR2Content.Buffs.Entangle));
    }

    [Fact]
    public void The_dash_is_invulnerable_and_only_while_it_lasts()
    {
        var me = Start();
        float hp = me.healthComponent.health;
        Game.Press(me, 2);
        var hit = new DamageInfo { damage = 50f };
        // The same DamageInfo is not reused later, because TakeDamage has already set rejected on
        // it.
        me.healthComponent.TakeDamage(hit);
        Assert.True(hit.rejected);
        Assert.Equal(hp, me.healthComponent.health);
        // 0.15 s past the end of the dash, a hit must land and lower health.
        Game.Tick(EchoCleave.DashDuration + 0.15f);
        me.healthComponent.TakeDamage(hit = new DamageInfo { damage = 50f });
        Assert.False(hit.rejected);
        Assert.True(me.healthComponent.health < hp);
    }

    [Fact]
    public void Collapse_raises_a_line_of_pillars_that_erupt_then_detonate_in_turn()
    {
        var me = Start();
        var foe = Foe(0f, 12f);
        var behind = Foe(0f, -12f);
        Game.Press(me, 3);
        // 2.5 s is taken to be long enough for every pillar to rise and detonate.
        Game.Tick(2.5f);
        Assert.True(Game.Logged($"pillars={cCollapsePillars.Value}"));
        var c = Coefs(me, foe);
        Assert.Contains(cCollapseRiseDamage.Value, c);
        Assert.Contains(cCollapseExplosionDamage.Value, c);
        // This ordering check works only while cCollapseRiseDamage is below
        // cCollapseExplosionDamage, so that ascending order means every rise hit comes before any
        // explosion hit.
        Assert.Equal(c.OrderBy(x => x), c);   // every eruption lands before the first detonation
        Assert.Empty(Game.HitsOn(behind));
    }

    [Fact]
    public void Malachite_Deluge_charges_barrier_and_a_growing_sphere_then_a_full_storm_rains_on_all_within_its_radius()
    {
        var me = Start(1);
        var near = Foe(0f, 3f);
        var far = Foe(0f, 25f);
        Hold(me, 0.5f);
        float barrier = me.healthComponent.fullHealth * cDelugeBarrier.Value;
        // The lower bound allows barrier decay of maxBarrier / 30 per second over the 0.5 s held;
        // with a maxBarrier of 180 that is 3 below the granted amount.
        Assert.InRange(me.healthComponent.barrier, barrier - me.maxBarrier / 30f * 0.5f, barrier);
        float d = Sphere().localScale.x;
        // After 0.5 s held, the diameter must lie between those for 0.4 s and 0.5 s of charge,
        // which leaves 0.1 s of slack for when charging starts.
        Assert.InRange(d, 2f * EchoDelugeCharge.RadiusFor(0.4f / cDelugeMaxCharge.Value), 2f * EchoDelugeCharge.RadiusFor(0.5f / cDelugeMaxCharge.Value));
        Game.Tick(1f);
        Assert.True(Sphere().localScale.x > d);

        // 1.5 s have already passed, so this ends 0.05 s after full charge plus 0.6 s; with a max
        // charge of 2 s it ticks 1.15 s, to 2.65 s in all.
        Game.Tick(cDelugeMaxCharge.Value + 0.6f - 1.5f + 0.05f);  // full charge holds 0.6 s, then lets go
        Assert.True(Game.Logged($"Deluge: charge=1.00 radius={cDelugeMaxRadius.Value:0.0} duration={cDelugeMaxDuration.Value:0.0}"));
        Game.Tick(cDelugeMaxDuration.Value + 0.5f);
        // One tick is taken as a quarter second of damage, so the sum may differ from dps ×
        // duration by one tick either way; far at 25 units must take the same as near.
        float perTick = cDelugeDps.Value * 0.25f;
        foreach (var v in new[] { near, far })
            Assert.InRange(Coefs(me, v).Sum(), cDelugeDps.Value * cDelugeMaxDuration.Value - perTick, cDelugeDps.Value * cDelugeMaxDuration.Value + perTick);
        Assert.All(Game.Hits, h => Assert.Equal(DamageSource.Special, h.damageInfo.damageType.damageSource));
    }

    [Fact]
    public void A_tapped_Deluge_is_a_small_short_storm()
    {
        var me = Start(1);
        var near = Foe(0f, 3f);
        var far = Foe(0f, 12f);
        Game.Press(me, 3);
        Game.Tick(cDelugeMaxDuration.Value);
        // A tap is counted as 0.2 s of charge, so the storm lasts between the minimum duration and
        // this value, plus one tick.
        float tapDur = Mathf.Lerp(cDelugeMinDuration.Value, cDelugeMaxDuration.Value, 0.2f / cDelugeMaxCharge.Value);
        Assert.InRange(Coefs(me, near).Sum(), cDelugeDps.Value * cDelugeMinDuration.Value, cDelugeDps.Value * (tapDur + 0.25f));
        Assert.Empty(Game.HitsOn(far));
    }

    [Fact]
    public void Malachite_Meteor_marks_the_aimed_area_as_it_charges_and_a_full_charge_lands_the_biggest_blast()
    {
        var me = Start(2);
        var foe = Foe(0f, 20f);
        var off = Foe(10f, 20f);
        Game.Aim(me, new Vector3(0f, 0f, 20f));
        Hold(me, 1f);
        var zone = Sphere();
        // The marked zone is centred on the aimed point, within one unit of the foe's core.
        Assert.InRange(Vector3.Distance(zone.position, foe.corePosition), 0f, 1f);
        // After 1 s held, the diameter lies between those for 0.9 s and 1 s of charge.
        Assert.InRange(zone.localScale.x, 2f * EchoMeteorCharge.RadiusFor(0.9f / cMeteorMaxCharge.Value), 2f * EchoMeteorCharge.RadiusFor(1f / cMeteorMaxCharge.Value));

        Game.Tick(cMeteorMaxCharge.Value + 0.6f - 1f + 0.05f);   // released 0.6 s after full charge
        // Nothing may land before release plus the fall time.
        Assert.Empty(Game.Hits);
        Game.Tick(cMeteorFallTime.Value + 0.1f);
        Assert.Equal(new[] { cMeteorMaxDamage.Value }, Coefs(me, foe));
        // off, 10 units from the aim point, takes the same full hit, so the full radius must
        // exceed 10.
        Assert.Equal(new[] { cMeteorMaxDamage.Value }, Coefs(me, off));
    }

    [Fact]
    public void A_tapped_Meteor_has_the_least_damage_and_radius()
    {
        var me = Start(2);
        var foe = Foe(0f, 20f);
        var off = Foe(10f, 20f);
        Game.Aim(me, new Vector3(0f, 0f, 20f));
        Game.Press(me, 3);
        Game.Tick(cMeteorFallTime.Value + 0.4f);
        float c = Assert.Single(Coefs(me, foe));
        // A tap lands between the minimum coefficient and the one for 0.2 s of charge, and its
        // radius does not reach 10 units.
        Assert.InRange(c, cMeteorMinDamage.Value, Mathf.Lerp(cMeteorMinDamage.Value, cMeteorMaxDamage.Value, 0.2f / cMeteorMaxCharge.Value));
        Assert.Empty(Game.HitsOn(off));
    }
}
