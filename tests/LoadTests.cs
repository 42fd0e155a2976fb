/*
 * Checks plugin loading in two ways. The first test loads the game and reads back the registered
 * survivor: body stats, collider height, localized tokens, skill slots and variants, icons, and
 * the config file written under BepInEx's config path. The second removes the ProvBody address
 * from the asset store, loads the plugin assembly again through Chainloader, and requires an error
 * line with no registration and unchanged content counts. Its finally block puts back the assets
 * and the plugin's static Instance and Log, because the other tests share this process.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EchoProvidencePlayable;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Loading_registers_the_survivor_with_its_slots_tokens_icons_and_config()
    {
        Game.Load();
        Assert.True(Game.Logged("Echo of Providence survivor registered."));
        var sd = SurvivorCatalog.FindSurvivorDef("EchoProvidence");
        Assert.NotNull(sd);
        var body = sd.bodyPrefab.GetComponent<CharacterBody>();
        Assert.Equal(180f, body.baseMaxHealth);
        Assert.Equal(3f, sd.bodyPrefab.GetComponent<CapsuleCollider>().height, 3);
        Assert.Equal("Echo of Providence", Language.GetString(body.baseNameToken));
        Assert.StartsWith("<style=cKeywordName>Piercing", Language.GetString(EchoProvidencePlugin.TOK + "KEYWORD_PIERCING"));

        var sl = sd.bodyPrefab.GetComponent<SkillLocator>();
        Assert.Equal(4, sd.bodyPrefab.GetComponents<GenericSkill>().Length);
        // The slot counts are primary 1, secondary 2, utility 1 and special 3; the special three
        // are the Collapse, Deluge and Meteor that the charge tests select.
        Assert.Equal(new[] { 1, 2, 1, 3 }, new[] { sl.primary, sl.secondary, sl.utility, sl.special }.Select(s => s.skillFamily.variants.Length));
        Assert.Equal("Wurm Glaive", Language.GetString(sl.secondary.skillFamily.variants[1].skillDef.skillNameToken));
        Assert.All(ContentManager.skillFamilies.SelectMany(f => f.variants), v => Assert.NotNull(v.skillDef.icon));
        Assert.NotNull(sl.passiveSkill.icon);
        Assert.NotNull(Souls.buff.iconSprite);
        Assert.All(new[] { Unlocks.Glaive, Unlocks.Deluge, Unlocks.Meteor }, u => Assert.NotNull(u.achievementIcon));

        // The file is named after the plugin GUID, and every section header must appear in it,
        // whatever keys each holds.
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, EchoProvidencePlugin.GUID + ".cfg"));
        foreach (var section in new[] { "Stats", "Size", "Balance", "Primary", "Secondary", "Utility", "Special", "SpecialAlt", "SpecialMeteor", "Passive", "Wurm", "Unlocks", "Debug", "Cooldowns2" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("TargetHeight = 3", cfg);
    }

    [Fact]
    public void Without_ProvBody_the_error_is_logged_and_nothing_is_registered()
    {
        Game.Load();
        // Counts are taken before the reload, so equal counts afterwards show the failed load
        // added nothing.
        int survivors = ContentManager.survivorDefs.Count, bodies = ContentManager.bodyPrefabs.Count, skills = ContentManager.skillDefs.Count;
        const string key = "RoR2/DLC4/ProvBody.prefab";
        var (instance, log) = (EchoProvidencePlugin.Instance, EchoProvidencePlugin.Log);
        AssetStore.Remove(key);
        try
        {
            // Only log entries written after this index are examined, so lines from the first load
            // cannot satisfy the checks.
            int from = Game.Log.Count;
            var again = Chainloader.Load(typeof(EchoProvidencePlugin).Assembly);
            var lines = Game.Log.Skip(from).Select(e => (e.Level, text: e.Data.ToString())).ToList();
            Assert.Contains(lines, l => l.Level == LogLevel.Error && l.text.Contains("Failed to build Echo of Providence survivor"));
            Assert.DoesNotContain(lines, l => l.text.Contains("survivor registered"));
            Assert.Equal(survivors, ContentManager.survivorDefs.Count);
            Assert.Equal(bodies, ContentManager.bodyPrefabs.Count);
            Assert.Equal(skills, ContentManager.skillDefs.Count);
            // Destroys the second plugin's object so that it does not stay alive alongside the
            // first.
            Object.DestroyImmediate(again.gameObject);
        }
        finally { Assets.Register(); (EchoProvidencePlugin.Instance, EchoProvidencePlugin.Log) = (instance, log); }
    }
}
