using System.IO;
using System.Linq;
using BepInEx;
using EchoProvidencePlayable;
using RoR2;
using UnityEngine;
using Xunit;

public class AutoTestTests
{
    [Fact]
    public void Kit_mode_uses_every_unlocked_skill_with_a_screenshot_each_then_quits()
    {
        var plugin = Game.Load();
        Game.Profile.GrantUnlockable(Unlocks.Character);
        PlayerLoop.Reset();
        Game.Hits.Clear();
        var dir = Path.Combine(Paths.BepInExRootPath, "screenshots");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        EchoProvidencePlugin.cAutoTestMode.Value = "kit";
        var at = plugin.gameObject.AddComponent<AutoTest>();
        for (int i = 0; i < 60 * 60 && !Application.quitting; i++) PlayerLoop.Step(1f / 60f);
        Object.DestroyImmediate(at);

        Assert.True(Application.quitting);
        var shots = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
        foreach (var s in new[] { "primary", "soul", "secondary_blink", "utility", "special_collapse" })
            Assert.Contains(shots, f => f.StartsWith("kit_") && f.EndsWith("_" + s + ".png"));
        Assert.DoesNotContain(shots, f => f.Contains("glaive") && !Game.Profile.HasUnlockable(Unlocks.Glaive));
        var sources = Game.Hits.Where(h => h.attackerBody && h.attackerBody.GetComponent<EchoProvPlayerMarker>()).Select(h => h.damageInfo.damageType.damageSource).Distinct().ToList();
        Assert.Contains(DamageSource.Primary, sources);
        Assert.Contains(DamageSource.Secondary, sources);
        Assert.Contains(DamageSource.Utility, sources);
        Assert.Contains(DamageSource.Special, sources);
    }
}
