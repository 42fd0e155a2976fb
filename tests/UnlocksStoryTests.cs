/*
 * Checks the Echo's unlock achievements, the spawn and death presentation, boss dialogue, body
 * posing and a recovery watchdog, each by running the game loop with Game.Tick and reading the
 * profile, chat log, transforms or state machines. Achievement tests swap in an empty user profile
 * through WithProfile so earned unlocks never reach the shared one. The other tests use Echo(),
 * which starts an unlocked run and waits out spawn invincibility. Begin resets the player loop
 * before each Run.Begin, so several runs can start one after another within a single test.
 */
using System;
using System.Linq;
using EchoProvidencePlayable;
using EntityStates.Missions.ProvidenceBossEncounter;
using RoR2;
using RoR2.CharacterSpeech;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class UnlocksStoryTests
{
    /// Runs with a fresh profile (nothing unlocked or achieved), then puts the shared one back.
    static void WithProfile(Action<UserProfile> act)
    {
        Game.Load();
        var u = LocalUserManager.GetFirstLocalUser(); var old = u.userProfile;
        AchievementManager.UninstallAll(); u.userProfile = new UserProfile(); AchievementManager.Install(u);
        try { act(u.userProfile); }
        finally { AchievementManager.UninstallAll(); u.userProfile = old; AchievementManager.Install(u); }
    }
    /// <summary>
    /// who names the survivor to play and d defaults to Hard; the 1.6 s tick outlasts the spawn
    /// intro, which the portal test shows handing over to normal control by 1.5 s.
    /// </summary>
    static Run Begin(string who = "EchoProvidence", DifficultyIndex d = DifficultyIndex.Hard) { PlayerLoop.Reset(); var r = Run.Begin(who, 0, null, d); Game.Tick(1.6f); return r; }
    /// <summary>
    /// The optional attacker is credited with the kill, and the 0.1 s tick lets the death be
    /// handled before anything is asserted.
    /// </summary>
    static void Kill(CharacterBody b, CharacterBody by = null) { b.healthComponent.Suicide(by ? by.gameObject : null); Game.Tick(0.1f); }
    static CharacterBody Echo() { Game.Load(); Game.Profile.GrantUnlockable(Unlocks.Character); var e = Game.NewRun().player; Game.Tick(0.4f); return e; }   // past the spawn invincibility
    /// <summary>
    /// Searches inactive children too, and First throws if no bone has that name.
    /// </summary>
    static Transform Bone(CharacterBody b, string n) => b.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).First(t => t.name == n);
    /// <summary>
    /// Sets base damage to 1e5 against a 1e7-health enemy 8 m ahead and swings once, giving one
    /// very large primary hit that the enemy survives.
    /// </summary>
    static void BigHit(Run run) { run.player.baseDamage = 1e5f; var e = Game.Enemy(run, new Vector3(0, 0, 8), 1e7f); Game.Aim(run.player, e.corePosition); Game.Press(run.player, 0); Game.Tick(1f); }

    [Fact]
    public void Achievements_in_runs_grant_the_character_then_its_skins_and_skills()
    {
        WithProfile(p =>
        {
            // On an empty profile the character is locked, so the run has no player.
            Assert.False(Begin().player);
            Kill(Begin(null).SpawnMonster("BrotherHurtBody", new Vector3(0, 0, 20)));
            var run = Begin(null);
            BossDeath.Defeated();
            Assert.False(p.HasUnlockable(Unlocks.Character));   // Mithrix fell in another run
            // Here the encounter's defeat and the boss body's death happen in one run, which is
            // what grants the character.
            Kill(run.SpawnMonster("BrotherHurtBody", new Vector3(0, 0, 20)));
            Assert.True(p.HasUnlockable(Unlocks.Character));

            // One huge primary hit earns the Meteor unlock.
            BigHit(Begin());
            Assert.True(p.HasUnlockable(Unlocks.Meteor));
            run = Begin();
            // Dropping the boss to 1 health after a tick lets a single secondary cast finish it
            // for the Glaive unlock.
            var boss = run.SpawnMonster("LemurianBody", new Vector3(0, 0, 10), true); Game.Tick(0.1f); boss.healthComponent.health = 1f;
            Game.Aim(run.player, boss.corePosition); Game.Press(run.player, 1); Game.Tick(2f);
            Assert.True(p.HasUnlockable(Unlocks.Glaive));
            run = Begin();
            // Eight 1-health enemies stand in two columns at x 0 and 1 and four rows from z 10 to
            // 13; for example i = 5 gives (5 % 2, 0, 10 + 5 / 2) = (1, 0, 12). The special in slot
            // 3 must hit them for Deluge.
            for (int i = 0; i < 8; i++) Game.Enemy(run, new Vector3(i % 2, 0, 10 + i / 2), 1f);
            Game.Aim(run.player, new Vector3(0, 1, 12)); Game.Press(run.player, 3); Game.Tick(3f);
            Assert.True(p.HasUnlockable(Unlocks.Deluge));
            // Mastery follows from the main ending on the default Hard difficulty, while Memento
            // needs the same ending on Ultima.
            Begin().BeginGameOver(RoR2Content.GameEndings.MainEnding);
            Assert.True(p.HasUnlockable(Unlocks.Mastery));
            Assert.False(p.HasUnlockable(Unlocks.Memento));
            Begin("EchoProvidence", DifficultyIndex.Ultima).BeginGameOver(RoR2Content.GameEndings.MainEnding);
            Assert.True(p.HasUnlockable(Unlocks.Memento));
        });
    }

    [Fact]
    public void Skins_and_skills_stay_locked_and_their_achievements_wait_for_the_character()
    {
        WithProfile(p =>
        {
            // Granting the unlockable without its achievement makes the character playable but
            // leaves the dependent achievements waiting.
            p.GrantUnlockable(Unlocks.Character);   // playable, but its achievement is not achieved
            // Requests skin 1, secondary variant 1 and special variant 2; while they are locked
            // the run falls back to skin 0 and variant 0 of each family.
            var run = Game.NewRun(1, 0, 1, 0, 2);
            var sl = run.player.skillLocator;
            Assert.Equal(0u, run.player.skinIndex);
            Assert.Same(sl.secondary.skillFamily.variants[0].skillDef, sl.secondary.skillDef);
            Assert.Same(sl.special.skillFamily.variants[0].skillDef, sl.special.skillDef);
            BigHit(run);
            // The big hit earns nothing while the character's own achievement is not achieved.
            Assert.False(p.HasUnlockable(Unlocks.Meteor));
            p.GrantUnlockable(Unlocks.Mastery); p.GrantUnlockable(Unlocks.Glaive); p.GrantUnlockable(Unlocks.Meteor);
            run = Game.NewRun(1, 0, 1, 0, 2);
            Assert.Equal(1u, run.player.skinIndex);
            // sl still belongs to the first run, so the comparison goes through the skill
            // families' variant lists, which both runs share.
            Assert.Same(sl.secondary.skillFamily.variants[1].skillDef, run.player.skillLocator.secondary.skillDef);
            Assert.Same(sl.special.skillFamily.variants[2].skillDef, run.player.skillLocator.special.skillDef);
        });
    }

    [Fact]
    public void UnlockAll_lifts_every_lock()
    {
        // a new profile: nothing earned, yet the run gets the survivor, skin 2 and Wurm Glaive
        var (exit, lines, _) = Game.Example("--unlock-all", "--skin", "2", "--secondary", "1");
        Assert.Equal(0, exit);
        // No [unlock] line may appear, because the flag unlocks everything without any achievement
        // being earned.
        Assert.Equal("[run] Echo of Providence skin 2, skills: Blade of the Bulwark, Wurm Glaive, Ghastly Cleave, Collapse", lines.Single(l => l.StartsWith("[run]")));
        Assert.DoesNotContain(lines, l => l.StartsWith("[unlock]"));
    }

    [Fact]
    public void The_Echo_rises_out_of_the_portal_then_plays_and_the_display_does_too()
    {
        Game.Load(); Game.Profile.GrantUnlockable(Unlocks.Character);
        PlayerLoop.Reset();
        var echo = Run.Begin("EchoProvidence").player;
        var body = EntityStateMachine.FindByCustomName(echo.gameObject, "Body");
        var model = echo.modelLocator.modelTransform;
        // After one frame the body is in the intro state, the model carries the rise component,
        // the portal exists and the model starts 3.6 below ground level.
        Game.Tick(1f / 60f);
        Assert.IsType<EchoSpawnIntro>(body.state);
        Assert.True(model.GetComponent<EchoPortalRise>());
        Assert.True(GameObject.Find("EchoRitualPortal"));
        Assert.Equal(-3.6f, model.position.y, 3);
        // Unity's implicit bool is false for a missing object, so the last assert needs the portal
        // destroyed once the rise ends.
        Game.Tick(1.5f);
        Assert.IsType<EntityStates.GenericCharacterMain>(body.state);
        Game.Tick(0.3f);
        Assert.Equal(0f, model.position.y, 3);
        Assert.False(GameObject.Find("EchoRitualPortal"));

        // The survivor display prefab uses the same rise, starting at the same depth and settling
        // at 0 within 2 s.
        var d = Object.Instantiate(SurvivorCatalog.FindSurvivorDef("EchoProvidence").displayPrefab);
        Game.Tick(1f / 30f);
        Assert.True(d.GetComponent<EchoPortalRise>());
        Assert.Equal(-3.6f, d.transform.position.y, 3);
        Game.Tick(2f);
        Assert.Equal(0f, d.transform.position.y, 3);
    }

    [Fact]
    public void Killing_the_Echo_charges_then_shatters_him_into_shards_and_an_afterimage()
    {
        var echo = Echo();
        var model = echo.modelLocator.modelTransform;
        Kill(echo);
        Assert.IsType<EchoDeathState>(EntityStateMachine.FindByCustomName(echo.gameObject, "Body").state);
        // Right after death the model carries exactly one overlay.
        Assert.Single(model.GetComponent<CharacterModel>().overlays);
        Game.Tick(0.4f);
        // The model still exists at 0.4 s and is destroyed by 0.5 s; a destroyed Unity object
        // converts to false.
        Assert.True(model);
        Game.Tick(0.1f);
        Assert.False(model);
        // The shatter leaves exactly 46 shard objects and one afterimage.
        Assert.Equal(46, Object.FindObjectsOfType<Transform>().Count(t => t.name == "EchoShard"));
        Assert.Single(Object.FindObjectsOfType<EchoAfterimage>());
    }

    /// <summary>
    /// Counts chat lines ending in ": " plus the localized text of the key with suffix 1, 2 or 3,
    /// so whichever of the three variants was picked is found.
    /// </summary>
    static int Said(string key) => Chat.log.Count(l => Enumerable.Range(1, 3).Any(i => l.EndsWith(": " + Language.GetString("DRAVARA_ECHOPROV_" + key + i))));

    [Fact]
    public void Bosses_and_the_Echo_speak_once_a_minute_and_the_ending_is_his()
    {
        var echo = Echo(); var run = Run.instance;
        Chat.log.Clear();
        var m = run.SpawnMonster("BrotherBody", new Vector3(0, 0, 30));
        var sight = m.GetComponent<BrotherSpeechDriver>();
        sight.DoInitialSightResponse();
        Assert.Equal(1, Said("MITHRIX_SEE_"));
        // The Echo's reply is still pending at 3.4 s and has been said by 3.6 s.
        Game.Tick(3.4f);
        Assert.Equal(0, Said("ECHO_TO_MITHRIX_"));
        Game.Tick(0.2f);
        Assert.Equal(1, Said("ECHO_TO_MITHRIX_"));
        sight.DoInitialSightResponse();   // within 60 s: the game's own line
        Assert.Equal("Mithrix: Come, brother.", Chat.log.Last());
        // 3.6 + 56.5 = 60.1 s after the first sighting, past the once-a-minute limit, so the
        // boss's own custom line plays again.
        Game.Tick(56.5f);
        sight.DoInitialSightResponse();
        Assert.Equal(2, Said("MITHRIX_SEE_"));

        run.SpawnMonster("FalseSonBossBody", new Vector3(0, 0, 30)).GetComponent<FalseSonBossSpeechDriver>().DoInitialSightResponse();
        Kill(run.SpawnMonster("BrotherHurtBody", new Vector3(0, 0, 20)));
        Kill(run.SpawnMonster("FalseSonBossBodyBrokenLunarShard", new Vector3(0, 0, 20)));
        Game.Tick(3.5f);
        // Subtracting 1 makes the third entry expect two defeat lines in total, one for each boss
        // killed above.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { Said("FALSESON_SEE_"), Said("ECHO_TO_FALSESON_"), Said("ECHO_MITHRIX_DEFEATED_") + Said("ECHO_FALSESON_DEFEATED_") - 1 });
        // With m credited as the attacker, the Echo's death draws one line keyed
        // MITHRIX_KILL_ECHO_.
        Kill(echo, m); Game.Tick(0.6f);
        Assert.Equal(1, Said("MITHRIX_KILL_ECHO_"));
        run.BeginGameOver(RoR2Content.GameEndings.ObliterationEnding);
        Assert.Equal("..and so he was unmade, an echo finally silenced.", Object.FindObjectOfType<RoR2.UI.GameEndReportPanelController>().finalMessageLabel.text);
    }

    [Fact]
    public void Moving_jumping_and_swinging_pose_the_body()
    {
        var echo = Echo();
        var an = echo.modelLocator.modelTransform.GetComponent<Animator>();
        // The animator's walkSpeed equals the body's move speed times the configured
        // walk-animation factor.
        Assert.Equal(echo.moveSpeed * EchoProvidencePlugin.cWalkAnimSpeed.Value, an.GetFloat("walkSpeed"), 3);

        var thigh = Bone(echo, "thigh_l"); var pelvis = Bone(echo, "pelvis");
        var rest = thigh.localRotation; var hip = pelvis.localPosition;
        // Jump is held for one frame and then released, which makes a single tap.
        echo.inputBank.jump.PushState(true); Game.Tick(1f / 60f); echo.inputBank.jump.PushState(false);
        Game.Tick(0.5f);
        Assert.InRange(Quaternion.Angle(rest, thigh.localRotation), 30f, 90f);   // in the air
        while (!echo.characterMotor.isGrounded) Game.Tick(1f / 60f);
        Game.Tick(0.15f);
        Assert.True(pelvis.localPosition.z < hip.z - 0.2f);   // the landing crouch

        var arm = Bone(echo, "upperarm_l"); var leg = Bone(echo, "thigh_r");
        var armRest = arm.localRotation; var legRest = leg.localRotation;
        echo.inputBank.moveVector = Vector3.forward;
        // Running forward and swinging must turn the left arm more than 5° while the right thigh
        // keeps its rest rotation, so the swing leaves the legs alone.
        Game.Tick(0.3f); Game.Press(echo, 0); Game.Tick(0.2f);
        Assert.True(Quaternion.Angle(armRest, arm.localRotation) > 5f);   // strike over the run
        Assert.Equal(0f, Quaternion.Angle(legRest, leg.localRotation), 3);

        echo = Echo();
        // A full soul stack makes the next press the soul swing.
        echo.SetBuffCount(Souls.buff.buffIndex, Souls.Max);
        var right = Bone(echo, "upperarm_r"); var at = right.position; var was = right.rotation;
        Game.Press(echo, 0); Game.Tick(0.05f);
        Assert.True(Quaternion.Angle(was, right.rotation) > 10f);   // the soul swing tilts the arm about the shoulder
        // The arm turns more than 10° while its position stays put to three decimals, so the
        // rotation pivots at the shoulder.
        Assert.Equal(0f, (right.position - at).magnitude, 3);

        // Stop while an ended strike eases out keeps easing (the test poses the arm as the animator would).
        var overlay = echo.modelLocator.modelTransform.GetComponent<EchoUpperBodyOverlay>();
        Game.Tick(1f); var armPose = right.localRotation;
        // By 0.3 s the strike has ended and is easing out.
        overlay.Play("dash_strike_right", 0.1f, 1f); Game.Tick(0.3f);
        // The arm is reset to the stored pose before each tick, so the returned angle is only what
        // the overlay adds in that frame.
        float Frame() { right.localRotation = armPose; Game.Tick(1f / 60f); return Quaternion.Angle(armPose, right.localRotation); }
        float easing = Frame();
        overlay.Stop();
        // After Stop, the added angle may shrink or hold but never exceed the last easing value,
        // so the arm does not jump back.
        Assert.InRange(Frame(), 0f, easing);
    }

    [Fact]
    public void The_watchdog_restores_a_body_stuck_while_moving()
    {
        var echo = Echo();
        var model = echo.modelLocator.modelTransform;
        var cm = model.GetComponent<CharacterModel>(); var hurt = model.GetComponent<HurtBoxGroup>();
        // Simulates a stuck body: invisible, hurtboxes off and motor disabled while input pushes
        // forward.
        cm.invisibilityCount = 1; hurt.hurtBoxesDeactivatorCounter = 1; echo.characterMotor.enabled = false;
        echo.inputBank.moveVector = Vector3.forward;
        Game.Tick(1.1f);
        // At 1.1 s nothing is restored; by 1.3 s both counters are back to zero and the motor is
        // enabled again.
        Assert.Equal(1, cm.invisibilityCount);
        Game.Tick(0.2f);
        Assert.Equal(new[] { 0, 0 }, new[] { cm.invisibilityCount, hurt.hurtBoxesDeactivatorCounter });
        Assert.True(echo.characterMotor.enabled);
        Game.Tick(0.2f);
        // With the motor restored, the forward input carries the body past z = 1.
        Assert.True(echo.transform.position.z > 1f);
    }
}
