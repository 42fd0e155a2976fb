using System.IO;
using System.Linq;
using Xunit;

public class AutoTestTests
{
    /// The config file turns AutoTest on before the plug-in loads; the profile is new (the example
    /// earns the Echo first, Wurm Glaive is never granted).
    [Fact]
    public void Kit_mode_uses_every_unlocked_skill_with_a_screenshot_each_then_quits()
    {
        var (exit, lines, dir) = Game.Example("--autotest", "kit");
        Assert.Equal(0, exit);
        Assert.Equal("[quit]", lines.Last(l => l.Length > 0));
        var shots = Directory.GetFiles(Path.Combine(dir, "BepInEx", "screenshots")).Select(Path.GetFileName).ToArray();
        foreach (var s in new[] { "primary", "soul", "secondary_blink", "utility", "special_collapse" })
            Assert.Contains(shots, f => f.StartsWith("kit_") && f.EndsWith("_" + s + ".png"));
        Assert.DoesNotContain(shots, f => f.Contains("glaive"));
        var sources = lines.Where(l => l.StartsWith("[hit] EchoProvidencePlayerBody ->")).Select(l => l.Split('(', ')')[1]).Distinct().ToList();
        Assert.Equal(new[] { "Primary", "Secondary", "Special", "Utility" }, sources.OrderBy(s => s));
    }
}
