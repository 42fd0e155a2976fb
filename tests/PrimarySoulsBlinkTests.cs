/*
 * Drives the Echo's primary, soul slash and secondary skills through simulated runs and checks
 * them by recorded hits, buff counts and cooldowns. Each test starts its own run through the Game
 * helper, places enemies, aims, presses a skill slot and advances time with Game.Tick before
 * asserting. Slot 0 is the primary and slot 1 the secondary, whose stock the tests read. Hits come
 * from Game.HitsOn, kills from Game.Kills, and souls are the stack count of the Souls buff.
 */
using System.Collections.Generic;
using System.Linq;
using EchoProvidencePlayable;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

public class PrimarySoulsBlinkTests
{
    static EntityState Weapon(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Weapon").state;
    /// <summary>
    /// Counts only root transforms whose name begins with EchoSoulOrb; the soul test expects one of
    /// these per soul held.
    /// </summary>
    static Transform[] Orbs() => Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("EchoSoulOrb") && !t.parent).ToArray();
    /// <summary>
    /// Granting the character unlockable first lets the new run spawn the Echo as its player.
    /// </summary>
    static Run NewRun() { Game.Load(); Game.Profile.GrantUnlockable(Unlocks.Character); return Game.NewRun(); }
    static int Souls(CharacterBody b) => b.GetBuffCount(EchoProvidencePlayable.Souls.buff);

    /// a row of enemies straight ahead, the Echo aiming down it
    static (CharacterBody echo, CharacterBody[] row) Row(float health, params float[] zs)
    {
        var run = NewRun();
        var row = zs.Select(z => Game.Enemy(run, new Vector3(0, 0, z), health)).ToArray();
        // The aim target's height matches the aim origin, so the line of sight stays level along
        // the row.
        Game.Aim(run.player, new Vector3(0, run.player.inputBank.aimOrigin.y, 10));   // level, straight ahead
        return (run.player, row);
    }

    [Fact]
    public void Primary_swings_alternate_and_each_slash_pierces_a_row_once()
    {
        // Enemies at 8, 16, 24 and 50 m with 1000 health survive every swing, so every hit each
        // one takes stays in the record.
        var (echo, row) = Row(1000f, 8f, 16f, 24f, 50f);
        var steps = new List<int>();
        for (int i = 0; i < 2; i++)
        {
            Game.Press(echo, 0);
            steps.Add(((EchoSwing)Weapon(echo)).step);
            // Each press is followed by 0.8 s, so the next press starts a new swing whose step
            // should advance from 0 to 1.
            Game.Tick(0.8f);
        }
        Assert.Equal(new[] { 0, 1 }, steps);
        foreach (var e in row.Take(3))                          // one hit per swing, none twice
            Assert.Equal(new[] { 3.5f, 3.5f }.Select(c => c * echo.damage), Game.HitsOn(e).Select(h => h.damageInfo.damage));
        Assert.Empty(Game.HitsOn(row[3]));                     // past the 40 m range
    }

    [Fact]
    public void Echo_kills_gather_souls_with_orbs_and_a_full_stack_fires_the_soul_slash_and_spends_it()
    {
        // Five 1-health enemies between 6 and 14 m all die to a single swing, giving five Echo
        // kills.
        var (echo, row) = Row(1f, 6f, 8f, 10f, 12f, 14f);
        Assert.NotNull(echo.GetComponent<EchoSoulOrbs>());
        var other = Game.Enemy(Run.instance, new Vector3(5, 0, 5), 1f);
        // row[0] is credited with this kill, so neither the Echo nor that enemy may gain a soul.
        other.healthComponent.TakeDamage(new DamageInfo { damage = 10f, attacker = row[0].gameObject });
        Assert.Equal(0, Souls(echo) + Souls(row[0]));           // not the Echo's kill: no soul to anyone
        Game.Press(echo, 0);
        Game.Tick(1.5f);
        Assert.Equal(5, Game.Kills.Count(k => k.attackerBody == echo));
        Assert.Equal(5, Souls(echo));
        Assert.All(Orbs(), o => Assert.InRange((o.position - echo.corePosition).magnitude, 1f, 2.5f));   // circling him
        Assert.Equal(5, Orbs().Length);

        var target = Game.Enemy(Run.instance, new Vector3(0, 0, 10), 1000f);
        Game.Press(echo, 0);
        Game.Tick(1.5f);
        // With five souls the next press fires the soul slash, a single hit of 3.5 × 3 = 10.5 ×
        // damage, after which the stack and every orb are gone.
        Assert.Equal(echo.damage * 3.5f * 3f, Assert.Single(Game.HitsOn(target)).damageInfo.damage, 3);
        Assert.Equal(0, Souls(echo));
        Assert.Empty(Orbs());
    }

    [Fact]
    public void Infinite_souls_keep_the_stack_full_through_soul_slashes()
    {
        // The config entry is static and shared, so the finally block sets it back to keep later
        // tests from starting with infinite souls.
        EchoProvidencePlugin.cSoulInfinite.Value = true;
        try
        {
            var (echo, row) = Row(1000f, 10f);
            // With the option on, the stack is full before any kill.
            Assert.Equal(5, Souls(echo));
            Game.Press(echo, 0);
            Game.Tick(1.5f);
            Assert.Equal(echo.damage * 10.5f, Assert.Single(Game.HitsOn(row[0])).damageInfo.damage, 3);
            Assert.Equal(5, Souls(echo));
        }
        finally { EchoProvidencePlugin.cSoulInfinite.Value = false; }
    }

    [Fact]
    public void Blink_strike_vanishes_to_the_tracked_target_slashes_down_and_explodes()
    {
        var (echo, row) = Row(1000f, 12f);
        // The short tick gives the tracker time to take the enemy as its target before the
        // secondary is pressed.
        Game.Tick(0.2f);
        var model = echo.modelLocator.modelTransform.GetComponent<CharacterModel>();
        Game.Press(echo, 1);
        Game.Tick(0.1f);
        Assert.True(model.invisibilityCount > 0);               // vanished
        Game.Tick(0.1f);
        Assert.True(echo.footPosition.y > 3f);                  // hanging above the target
        Game.Tick(1.1f);
        Assert.Equal(0, model.invisibilityCount);
        // Two hits on the target, in order: 10 × damage, then 2.5 × damage.
        Assert.Equal(new[] { 10f, 2.5f }.Select(c => c * echo.damage), Game.HitsOn(row[0]).Select(h => h.damageInfo.damage));
        Assert.True((echo.footPosition - row[0].footPosition).magnitude < 5f);
        Assert.Equal(0, echo.skillLocator.secondary.stock);
    }

    [Fact]
    public void Blink_strike_without_a_target_does_not_fire_and_its_whiff_hands_the_stock_back()
    {
        var echo = NewRun().player;
        var sec = echo.skillLocator.secondary;
        Game.Press(echo, 1);
        Game.Tick(0.5f);
        // With no tracked target the press is refused, so the charge stays and nothing is hit.
        Assert.Equal(1, sec.stock);
        Assert.Empty(Game.Hits);
        // the state's own whiff branch: entered with no live target, it returns the stock spent on it
        sec.DeductStock(1);
        EntityStateMachine.FindByCustomName(echo.gameObject, sec.skillDef.activationStateMachineName).SetNextState(new EchoBlinkStrike());
        Game.Tick(0.1f);
        Assert.Equal(1, sec.stock);
        Assert.IsNotType<EchoBlinkStrike>(EntityStateMachine.FindByCustomName(echo.gameObject, sec.skillDef.activationStateMachineName).state);
        Assert.Empty(Game.Hits);
    }

    [Fact]
    public void A_slash_kill_halves_the_remaining_cooldown_once_per_cast_and_explosion_kills_do_not()
    {
        // Returns the sum of prev / now over each frame in which the cooldown dropped by more than
        // 0.1 s, so one halving adds 2 and none leaves 0; for example 6 s falling to 3 s in one
        // frame adds 6 / 3 = 2.
        float Cuts(float health, params Vector3[] at)
        {
            var run = NewRun();
            var es = at.Select(p => Game.Enemy(run, p, health)).ToArray();
            // Every enemy after the first is set to 1 health, so whether it dies to the slash or
            // only to the explosion depends on where it stands.
            es.Skip(1).ToList().ForEach(e => e.healthComponent.health = 1f);
            Game.Aim(run.player, es[0].corePosition);
            Game.Tick(0.2f);
            var sec = run.player.skillLocator.secondary;
            Game.Press(sec.characterBody, 1);
            float prev = sec.cooldownRemaining, cut = 0f;
            // 90 frames at 60 per second cover 1.5 s of the cast.
            for (int i = 0; i < 90; i++)
            {
                Game.Tick(1f / 60f);
                float now = sec.cooldownRemaining;
                if (now < prev - 0.1f) cut += prev / now;
                prev = now;
            }
            Assert.True(es.Skip(1).All(e => !e.healthComponent.alive));
            return cut;
        }
        // Both enemies stand in the slash's path; the one-digit precision accepts a ratio near 2
        // from one halving.
        Assert.Equal(2f, Cuts(50f, new Vector3(0, 0, 12), new Vector3(0.8f, 0, 12)), 1);   // two slash kills: one halving
        Assert.Equal(0f, Cuts(1000f, new Vector3(0, 0, 12), new Vector3(0, 0, 16.5f)));     // only the explosion kills
    }
}
