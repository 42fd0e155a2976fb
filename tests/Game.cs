// Joins the plug-in to the game as the loader and the game do, once per test process, and drives runs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EchoProvidencePlayable;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly List<LogEventArgs> Log = new List<LogEventArgs>();
    public static readonly List<DamageReport> Hits = new List<DamageReport>(), Kills = new List<DamageReport>();
    static BaseUnityPlugin plugin;

    /// The loader's part, then the game's start; extra config lines are written first.
    public static BaseUnityPlugin Load()
    {
        if (plugin) return plugin;
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "echo-tests-" + Guid.NewGuid().ToString("N"));
        BepInEx.Logging.Logger.Console = TextWriter.Null;
        BepInEx.Logging.Logger.LogEvent += (s, e) => Log.Add(e);
        UnityEngine.Debug.sink = m => Log.Add(new LogEventArgs { Level = LogLevel.Warning, Data = m, Source = new ManualLogSource("Unity") });
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.dravara.EchoOfProvidencePlayable.cfg"), "[Debug]\nDumpBodyInfo = true\n");
        Assets.Register();
        plugin = Chainloader.Load(typeof(EchoProvidencePlugin).Assembly);
        GameHost.Boot();
        GlobalEventManager.onServerDamageDealt += Hits.Add;
        GlobalEventManager.onCharacterDeathGlobal += Kills.Add;
        return plugin;
    }

    /// Starts the example as the README does, in a fresh folder (a new config file and profile).
    public static (int exit, List<string> lines, string dir) Example(params string[] args)
    {
        var dir = Path.Combine(Path.GetTempPath(), "echo-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        foreach (var a in args.Prepend(Path.Combine(AppContext.BaseDirectory, "Example.dll"))) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var lines = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        p.WaitForExit();
        return (p.ExitCode, lines, dir);
    }

    public static UserProfile Profile => LocalUserManager.GetFirstLocalUser().userProfile;

    /// A fresh scene and run with the Echo; the spawn intro is played out.
    public static Run NewRun(int skin = 0, params int[] variants)
    {
        Load();
        PlayerLoop.Reset();
        Hits.Clear(); Kills.Clear();
        var run = Run.Begin("EchoProvidence", skin, variants);
        Tick(1.6f);
        return run;
    }

    public static CharacterBody Enemy(Run run, Vector3 at, float health = 1000f)
    {
        var e = run.SpawnMonster("LemurianBody", at);
        Tick(1f / 60f);
        e.healthComponent.health = health;
        return e;
    }

    public static void Aim(CharacterBody b, Vector3 at) => b.inputBank.aimDirection = (at - b.inputBank.aimOrigin).normalized;

    /// Presses a slot (0 primary .. 3 special), holds it for the given seconds, then lets go.
    public static void Press(CharacterBody b, int slot, float hold = 1f / 60f)
    {
        Button(b, slot, true);
        Tick(hold);
        Button(b, slot, false);
    }
    static void Button(CharacterBody b, int slot, bool down)
    {
        var ib = b.inputBank;
        if (slot == 0) ib.skill1.PushState(down); else if (slot == 1) ib.skill2.PushState(down); else if (slot == 2) ib.skill3.PushState(down); else ib.skill4.PushState(down);
    }

    public static void Tick(float seconds) { for (float t = 0; t < seconds - 1e-4f; t += 1f / 60f) PlayerLoop.Step(1f / 60f); }

    public static IEnumerable<DamageReport> HitsOn(CharacterBody victim) => Hits.Where(h => h.victimBody == victim);
    public static bool Logged(string text, LogLevel level = LogLevel.All) => Log.Any(e => (e.Level & level) != 0 && e.Data?.ToString().Contains(text) == true);
}
