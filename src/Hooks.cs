using System;
using RoR2;

namespace EchoProvidencePlayable
{
    internal static class Hooks
    {
        internal static void Init()
        {
            // The Echo's states and what they spawn read Fx.Cur, so its palette is current while its machines run.
            On.RoR2.EntityStateMachine.FixedUpdate += (orig, self) => { using (Scope(self)) orig(self); };
            On.RoR2.EntityStateMachine.Update += (orig, self) => { using (Scope(self)) orig(self); };
            EchoSoulOrbs.Init();
        }

        // null (no scope) for any body but the Echo's
        static IDisposable Scope(EntityStateMachine m)
        {
            var body = m.GetComponent<CharacterBody>();
            return body && body.GetComponent<EchoProvPlayerMarker>() ? Fx.Use(Fx.For(body)) : null;
        }
    }
}
