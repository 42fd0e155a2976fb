/*
 * Keeps a stackable soul buff on marked player bodies, capped at Max. On the server, each kill by
 * such a body adds one stack, and EchoSoulSpend empties the stacks when the soul slash projectile
 * starts. In infinite mode, bodies start full and spending refills the stacks to Max instead of
 * zero.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    internal static class Souls
    {
        internal const int Max = 5;
        internal static BuffDef buff;

        internal static void InitBuff()
        {
            buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdEchoSoul"; buff.canStack = true; buff.isDebuff = false;
            buff.buffColor = Color.white; buff.iconSprite = Icons.Get("soulbuff");
            ContentAddition.AddBuffDef(buff);
        }

        /// kills feed the soul stacks — server side like other stacks
        internal static void Init()
        {
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            CharacterBody.onBodyStartGlobal += body =>
            {
                // Infinite mode fills the stacks when the body starts; this runs only on the
                // server, where the buff counts are set.
                if (Infinite && NetworkServer.active && body && buff && body.GetComponent<EchoProvPlayerMarker>())
                    body.SetBuffCount(buff.buffIndex, Max);
            };
        }

        internal static bool Infinite => EchoProvidencePlugin.cSoulInfinite.Value;

        static void OnDeath(DamageReport r)
        {
            if (!NetworkServer.active || r == null || !buff) return;
            var attacker = r.attackerBody;
            // Self-kills give no soul.
            if (!attacker || !attacker.GetComponent<EchoProvPlayerMarker>() || r.victimBody == attacker) return;
            int have = attacker.GetBuffCount(buff);
            // At the cap nothing is added, so the warning doesn't repeat.
            if (have >= Max) return;
            // Example: a kill at 4 stacks makes 5 and plays the warning once.
            attacker.AddBuff(buff);
            /// stacks full: warn with a vanilla warning sound
            if (have + 1 >= Max) RoR2.Util.PlaySound("Play_Boss_Providence_MalachiteMine_WarningGrow", attacker.gameObject);
        }

        internal static bool Full(CharacterBody b) => b && buff && b.GetBuffCount(buff) >= Max;
    }

    /// <summary>Attached to the soul slash projectile: spends the soul stacks server-side.</summary>
    public class EchoSoulSpend : MonoBehaviour
    {
        void Start()
        {
            if (!NetworkServer.active) return;
            var pc = GetComponent<RoR2.Projectile.ProjectileController>();
            var body = pc && pc.owner ? pc.owner.GetComponent<CharacterBody>() : null;
            // The owner's stacks are spent as the projectile starts; in infinite mode they are set
            // back to Max.
            if (body && Souls.buff) body.SetBuffCount(Souls.buff.buffIndex, Souls.Infinite ? Souls.Max : 0);
        }
    }
}
