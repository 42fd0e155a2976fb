using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class AutoTestTests
{
    /// Starts the example as the README does, in a fresh folder: the config file turns AutoTest on
    /// before the plug-in loads, and the profile is new (the Echo is earned first, Wurm Glaive never is).
    [Fact]
    public void Kit_mode_uses_every_unlocked_skill_with_a_screenshot_each_then_quits()
    {
        var dir = Path.Combine(Path.GetTempPath(), "echo-autotest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--autotest", "kit" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var lines = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        p.WaitForExit();

        Assert.Equal(0, p.ExitCode);
        Assert.Equal("[quit]", lines.Last(l => l.Length > 0));
        var shots = Directory.GetFiles(Path.Combine(dir, "BepInEx", "screenshots")).Select(Path.GetFileName).ToArray();
        foreach (var s in new[] { "primary", "soul", "secondary_blink", "utility", "special_collapse" })
            Assert.Contains(shots, f => f.StartsWith("kit_") && f.EndsWith("_" + s + ".png"));
        Assert.DoesNotContain(shots, f => f.Contains("glaive"));
        var sources = lines.Where(l => l.StartsWith("[hit] EchoProvidencePlayerBody ->")).Select(l => l.Split('(', ')')[1]).Distinct().ToList();
        Assert.Equal(new[] { "Primary", "Secondary", "Special", "Utility" }, sources.OrderBy(s => s));
    }
}
