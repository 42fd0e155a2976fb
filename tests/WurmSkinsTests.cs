/*
 * Checks the Wurm Glaive secondary, the three skins' pieces and colour palettes, the Fx palette
 * scopes and the body diagnostics written to the log. The glaive tests start a run with that
 * secondary selected and crit off, place enemies, press slot 1 and read Game.Hits. The skin tests
 * grant every skin, play one swing and compare object names against the palette suffix, which is
 * empty for the default palette.
 */
using System.Linq;
using EchoProvidencePlayable;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class WurmSkinsTests
{
    static Run GlaiveRun()
    {
        Game.Load();
        Game.Profile.GrantUnlockable(Unlocks.Character);
        Game.Profile.GrantUnlockable(Unlocks.Glaive);
        var run = Game.NewRun(0, 0, 1);
        // With crit chance at zero no hit can crit, so damages match exact multiples of the body's
        // damage.
        run.player.baseCrit = 0f;
        return run;
    }

    [Fact]
    public void Wurm_Glaive_hits_the_tracked_enemy_then_bounces_to_the_furthest_each_hit_stronger()
    {
        var run = GlaiveRun();
        var echo = run.player;
        var a = Game.Enemy(run, new Vector3(0, 0, 10));
        // From a, b stands 20 m away and c 10 m, so bouncing to the furthest sends the glaive to b
        // first, then to c, 30 m from b.
        var b = Game.Enemy(run, new Vector3(20, 0, 10));
        var c = Game.Enemy(run, new Vector3(-10, 0, 10));
        // swum stands on the line from the Echo to a, so the glaive passes through it on the way
        // out.
        var swum = Game.Enemy(run, new Vector3(0, 0, 5));
        Game.Aim(echo, a.corePosition);
        Game.Tick(0.3f);
        Assert.Same(a, echo.GetComponent<HuntressTracker>().GetTrackingTarget().healthComponent.body);
        Game.Press(echo, 1);
        // Damage and config values are read before the glaive flies.
        float dmg = echo.damage, glaive = EchoProvidencePlugin.cGlaiveDamage.Value, pass = EchoProvidencePlugin.cGlaivePassDamage.Value;
        Game.Tick(0.2f);  // ~10 m at 34 m/s: not there yet
        Assert.DoesNotContain(Game.HitsOn(a), h => h.damageInfo.damage >= dmg * glaive);
        Game.Tick(4f);

        Assert.All(Game.Hits, h => Assert.Equal(DamageSource.Secondary, h.damageInfo.damageType.damageSource));
        // Strike hits exceed the pass damage; the 1.01 margin keeps pass hits out of this list
        // despite rounding.
        var big = Game.Hits.Where(h => h.damageInfo.damage > dmg * pass * 1.01f).ToList();
        Assert.Equal(new[] { a, b, c }, big.Select(h => h.victimBody));
        // Each strike is 1.1 times the last: a takes glaive × damage, b 1.1 × that and c 1.21 ×
        // that.
        for (int i = 0; i < 3; i++) Assert.Equal(dmg * glaive * Mathf.Pow(1.1f, i), big[i].damageInfo.damage, 2);
        foreach (var e in new[] { a, b, c, swum })
            Assert.Single(Game.HitsOn(e), h => Mathf.Abs(h.damageInfo.damage - dmg * pass) < 0.01f);
        Assert.Single(Game.HitsOn(swum));
        Assert.Null(Object.FindObjectOfType<WurmGlaive>());
    }

    [Fact]
    public void Wurm_Glaive_without_a_live_target_does_not_fire_and_keeps_the_stock()
    {
        var echo = GlaiveRun().player;
        var sec = echo.skillLocator.secondary;
        Game.Press(echo, 1);
        Game.Tick(0.5f);
        Assert.Equal(1, sec.stock);
        Assert.Null(Object.FindObjectOfType<WurmGlaive>());
        // the target gone between the cast and the state's entry: the stock is handed back
        sec.DeductStock(1);
        EntityStateMachine.FindByCustomName(echo.gameObject, "Weapon").SetNextState(new EchoWurmGlaive());
        Game.Tick(0.1f);
        Assert.Equal(1, sec.stock);
        Assert.Null(Object.FindObjectOfType<WurmGlaive>());
        Assert.Empty(Game.Hits);
    }

    static (bool guardian, bool shards) Pieces(Transform model)
    {
        // Only objects active in the hierarchy count, so pieces the skin has hidden are ignored.
        var on = model.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.name).ToList();
        return (on.Any(n => n.StartsWith("EchoGuardian")), on.Any(n => n.StartsWith("EchoLunarShard")));
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "Blue")]
    [InlineData(2, "Lunar")]
    public void Each_skin_shows_its_pieces_and_colours_projectiles_effects_orbs_and_indicator(int skin, string pal)
    {
        Game.Load();
        foreach (var u in new[] { Unlocks.Character, Unlocks.Mastery, Unlocks.Memento }) Game.Profile.GrantUnlockable(u);
        var run = Game.NewRun(skin);
        var echo = run.player;
        var e = Game.Enemy(run, new Vector3(0, 0, 8));
        Game.Aim(echo, e.corePosition);
        Game.Tick(0.3f);
        // Effects spawned while the run settled are cleared, so only the swing's effects are
        // checked.
        EffectManager.spawned.Clear();
        // One soul is added so a soul orb exists to check for the palette.
        echo.AddBuff(Souls.buff);
        Game.Press(echo, 0);
        Game.Tick(0.6f);

        Assert.Equal((uint)skin, echo.skinIndex);
        // Fx.For picks the palette from the body's skin, and Fx.Cur is back to Green afterwards,
        // so no palette scope is left open.
        Assert.Equal(pal == "" ? "Green" : pal, Fx.For(echo).name);
        Assert.Same(Fx.Green, Fx.Cur);
        Assert.Equal((skin == 1, skin == 2), Pieces(echo.modelLocator.modelTransform));
        var display = Object.Instantiate(SurvivorCatalog.FindSurvivorDef("EchoProvidence").displayPrefab);
        // The display prefab must show the same pieces once the skin is applied to it.
        display.GetComponent<ModelSkinController>().ApplySkin(skin);
        Assert.Equal((skin == 1, skin == 2), Pieces(display.transform));

        Assert.Equal("EchoMalachiteSlashProjectile" + pal + "(Clone)", Assert.Single(Object.FindObjectsOfType<ProjectileController>()).name);
        Assert.Contains(EffectManager.spawned, s => s.prefab == "EchoMalachiteSlashHit" + pal);
        Assert.NotNull(GameObject.Find("EchoSoulOrb" + pal + "(Clone)"));
        Assert.Equal("EchoBlinkTrackingIndicator" + pal, echo.GetComponent<HuntressTracker>().indicator.visualizerPrefab.name);
    }

    [Fact]
    public void Palette_scopes_nest_and_restore_and_hand_out_their_own_copies()
    {
        Game.Load();
        using (Fx.Use(Fx.Blue))
        {
            // Each scope restores the palette that was current when it began, so the inner Lunar
            // scope hands back Blue and the outer one Green, and Fx.contactHit follows whichever
            // palette is current.
            using (Fx.Use(Fx.Lunar)) Assert.Equal("Echo_contactHitLunar", Fx.contactHit.name);
            Assert.Same(Fx.Blue, Fx.Cur);
            Assert.Equal("Echo_contactHitBlue", Fx.contactHit.name);
        }
        Assert.Same(Fx.Green, Fx.Cur);
        Assert.Equal("Echo_contactHit", Fx.contactHit.name);
    }

    [Fact]
    public void DumpBodyInfo_writes_ProvBody_and_the_recon_to_the_log()
    {
        Game.Load();
        Assert.True(Game.Logged("=== ProvBody components ==="));
        Assert.True(Game.Logged("  ESM Body"));
        Assert.True(Game.Logged("  Skill "));
        Assert.True(Game.Logged("[diag] hitboxgroup"));
        Assert.True(Game.Logged("[diag] layer 0"));
        // Exactly four projectile diagnostic lines are logged.
        Assert.Equal(4, Game.Log.Count(l => l.Data.ToString().StartsWith("[diag] PROJ ")));
    }
}
