// The start: does the loader's part (BepInEx finds the plug-in, checks its hard dependencies, creates it so
// Awake runs) and the game's part (catalogues, a run with the Echo against placeholder enemies, the
// player's inputs pressing each skill slot in turn, the loop ticking), printing what happened.
// Usage: dotnet run --project example -- [--skin 0|1|2] [--secondary 0|1] [--special 0|1|2] [--unlock-all] [--autotest kit|gallery|skin]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int Arg(string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var v) ? v : 0; }
        int skin = Arg("--skin");
        var variants = new[] { 0, Arg("--secondary"), 0, Arg("--special") };
        // The example's options go into the plug-in's config file, as a player would set them.
        SetConfig("Unlocks", "UnlockAll", args.Contains("--unlock-all") ? "true" : "false");
        int at = Array.IndexOf(args, "--autotest");
        SetConfig("Debug", "AutoTest", at >= 0 ? "true" : "false");
        if (at >= 0) SetConfig("Debug", "AutoTestMode", at + 1 < args.Length ? args[at + 1] : "kit");

        // The loader.
        Assets.Register();
        var plugin = Chainloader.Load(Assembly.Load("EchoProvidencePlayable"));
        if (!plugin) return 1;
        // The game, once the plug-ins are in.
        GameHost.Boot();
        GameHost.onMessage += m => Console.WriteLine("[game] " + m);
        var profile = LocalUserManager.GetFirstLocalUser().userProfile;
        profile.onUnlockableGranted += u => Console.WriteLine("[unlock] " + u.cachedName);
        GlobalEventManager.onServerDamageDealt += r => Console.WriteLine(
            $"[hit] {Who(r.attackerBody)} -> {Who(r.victimBody)}: {r.damageDealt:0.0} ({r.damageInfo.damageType.damageSource}), hp {Math.Max(0f, r.victim.health):0}/{r.victim.fullHealth:0}");
        GlobalEventManager.onCharacterDeathGlobal += r => Console.WriteLine($"[kill] {Who(r.attackerBody)} killed {Who(r.victimBody)}");
        Chat.onChatChanged += s => Console.WriteLine("[chat] " + s);

        // A locked Echo is earned first: Providence and Mithrix defeated in one run.
        if (!profile.HasUnlockable(SurvivorCatalog.FindSurvivorDef("EchoProvidence").unlockableDef))
        {
            Console.WriteLine("[run] the Echo is locked: a run where Providence and Mithrix fall");
            var first = Run.Begin(null);
            EntityStates.Missions.ProvidenceBossEncounter.BossDeath.Defeated();
            first.SpawnMonster("BrotherHurtBody", new Vector3(0, 0, 20)).healthComponent.Suicide();
            Tick(0.5f);
        }
        var run = Run.Begin("EchoProvidence", skin, variants);
        var echo = run.player;
        if (!echo) return 1;
        Console.WriteLine($"[run] {echo.GetDisplayName()} skin {echo.skinIndex}, skills: " +
            string.Join(", ", new[] { echo.skillLocator.primary, echo.skillLocator.secondary, echo.skillLocator.utility, echo.skillLocator.special }
                .Select(s => Language.GetString(s.skillDef.skillNameToken))));
        // With AutoTest on, the plug-in drives the run itself until it quits.
        if (plugin.gameObject.GetComponent("AutoTest"))
        {
            while (!Application.quitting && Time.time < 600f) PlayerLoop.Step(1f / 60f);
            Console.WriteLine(Application.quitting ? "[quit]" : "[timeout]");
            return Application.quitting ? 0 : 1;
        }
        Tick(2f);

        string[] names = { "primary", "secondary", "utility", "special" };
        for (int slot = 0; slot < 4; slot++)
        {
            // three enemies 12-16 m ahead of where the Echo stands now
            Vector3 feet = echo.footPosition, f = echo.characterDirection.forward, r = Vector3.Cross(Vector3.up, f);
            foreach (var p in new[] { feet + f * 12f, feet + f * 14f - r * 2.5f, feet + f * 16f + r * 2.5f })
                if (!CharacterBody.readOnlyInstancesList.Any(b => b && b != echo && (b.transform.position - p).sqrMagnitude < 4f && b.healthComponent.alive))
                    run.SpawnMonster("LemurianBody", p);
            var target = CharacterBody.readOnlyInstancesList.Where(b => b && b != echo && b.healthComponent.alive).OrderBy(b => (b.transform.position - echo.transform.position).sqrMagnitude).First();
            echo.inputBank.aimDirection = (target.corePosition - echo.inputBank.aimOrigin).normalized;
            Tick(0.3f);
            Console.WriteLine($"[press] {names[slot]}: {Language.GetString(SlotOf(echo, slot).skillDef.skillNameToken)}");
            Press(echo, slot, true);
            Tick(slot == 3 ? 1.5f : 0.1f);
            Press(echo, slot, false);
            Tick(3f);
        }
        Console.WriteLine($"[souls] {echo.GetBuffCount(ContentManager.buffDefs.First(b => b.name == "bdEchoSoul"))}");
        Console.WriteLine("[done]");
        return 0;
    }

    static GenericSkill SlotOf(CharacterBody b, int i) => i switch { 0 => b.skillLocator.primary, 1 => b.skillLocator.secondary, 2 => b.skillLocator.utility, _ => b.skillLocator.special };
    static void Press(CharacterBody b, int slot, bool down)
    {
        var ib = b.inputBank;
        switch (slot) { case 0: ib.skill1.PushState(down); break; case 1: ib.skill2.PushState(down); break; case 2: ib.skill3.PushState(down); break; default: ib.skill4.PushState(down); break; }
    }
    static void Tick(float seconds) { for (float t = 0; t < seconds; t += 1f / 60f) { PlayerLoop.Step(1f / 60f); } }
    static string Who(CharacterBody b) => b ? b.name.Replace("(Clone)", "") : "world";
    static void SetConfig(string section, string key, string value)
    {
        var path = Path.Combine(Paths.ConfigPath, "com.dravara.EchoOfProvidencePlayable.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        var line = key + " = ";
        int i = text.IndexOf("\n" + line, StringComparison.Ordinal);
        if (i >= 0) { int end = text.IndexOf('\n', i + 1); text = text.Substring(0, i + 1) + line + value + (end >= 0 ? text.Substring(end) : ""); }
        else text += $"\n[{section}]\n{line}{value}\n";
        File.WriteAllText(path, text);
    }
}
