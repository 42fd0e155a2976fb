/*
 * Adds boss dialogue for a living player-controlled body with EchoProvPlayerMarker. It registers
 * language tokens under one prefix and hooks two boss sight responses, global deaths and the
 * end-of-run report. Chat lines are sent only on the server, by coroutines on the plugin instance,
 * and each boss's reply is delayed so it follows the opening line. Sight intros are limited to one
 * per boss type every 60 seconds.
 */
using System;
using System.Collections;
using System.Linq;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace EchoProvidencePlayable
{
    internal static class Lore
    {
        /// <summary>
        /// Prepended to every key in Add and Say, so the short names below map to the registered
        /// tokens.
        /// </summary>
        const string T = "DRAVARA_ECHOPROV_";
        const string EchoFmt = "PROV_DIALOGUE_FORMAT";
        const string MithrixFmt = "BROTHER_DIALOGUE_FORMAT";
        const string FalseSonFmt = "FALSESONBOSS_DIALOGUE_FORMAT";

        /// <summary>
        /// Starting far in the past lets the first sight pass the 60 s check.
        /// </summary>
        static float lastMithrixIntro = -999f, lastFalseSonIntro = -999f;
        /// <summary>
        /// Sets every float parameter whose name ends in playbackRate back to 1; a null animator
        /// does nothing.
        /// </summary>
        internal static void ResetRates(Animator an)
        {
            if (!an) return;
            foreach (var p in an.parameters)
                if (p.type == AnimatorControllerParameterType.Float && p.name.EndsWith("playbackRate"))
                    an.SetFloat(p.nameHash, 1f);
        }

        internal static void Init()
        {
            Add("MITHRIX_SEE_1", "Brother. Even in death, you stand in my way.");
            Add("MITHRIX_SEE_2", "You sealed me in this tomb. Now I will bury what is left of you.");
            Add("MITHRIX_SEE_3", "A hollow echo wearing my brother's face. You are not worthy of it.");
            Add("ECHO_TO_MITHRIX_1", "And still you cling to your hatred, little brother.");
            Add("ECHO_TO_MITHRIX_2", "I remember the chains I forged for you. I can forge them again.");
            Add("ECHO_TO_MITHRIX_3", "Even as a memory, I will not let you leave this place.");
            Add("MITHRIX_KILL_ECHO_1", "Fade, brother. As you should have long ago.");
            Add("MITHRIX_KILL_ECHO_2", "Return to dust. Again.");
            Add("ECHO_MITHRIX_DEFEATED_1", "Rest now, brother. I will keep watch over this place.");
            Add("ECHO_MITHRIX_DEFEATED_2", "This was never what either of us wanted.");
            Add("FALSESON_SEE_1", "So you are the one I was made to replace.");
            Add("FALSESON_SEE_2", "The original... reduced to a shadow. How fitting.");
            Add("FALSESON_SEE_3", "I was shaped in your image. I will surpass it.");
            Add("ECHO_TO_FALSESON_1", "Replace me? You were never meant to carry this burden.");
            Add("ECHO_TO_FALSESON_2", "A shadow of a shadow. We are more alike than you think.");
            Add("ECHO_TO_FALSESON_3", "Then show me what they made of you, little golem.");
            Add("FALSESON_KILL_ECHO_1", "The original falls. Only I remain.");
            Add("FALSESON_KILL_ECHO_2", "Your memory ends here.");
            Add("ECHO_FALSESON_DEFEATED_1", "You were never meant to be me. Be yourself, at last.");
            Add("ECHO_FALSESON_DEFEATED_2", "Rest. No one should have to carry my name.");
            Add("OBLITERATE", "..and so he was unmade, an echo finally silenced.");

            // These hooks replace the boss's own first-sight line whenever the marked body is
            // present.
            On.RoR2.CharacterSpeech.BrotherSpeechDriver.DoInitialSightResponse += Brother_Sight;
            On.RoR2.CharacterSpeech.FalseSonBossSpeechDriver.DoInitialSightResponse += FalseSon_Sight;
            On.RoR2.UI.GameEndReportPanelController.SetPlayerInfo += Report_SetPlayerInfo;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        static void Add(string k, string v) { LanguageAPI.Add(T + k, v); }

        /// <summary>
        /// Returns the first match in list order, or null when no marked, player-controlled, living
        /// body exists.
        /// </summary>
        static CharacterBody Echo()
        {
            return CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.isPlayerControlled &&
                b.GetComponent<EchoProvPlayerMarker>() && b.healthComponent && b.healthComponent.alive);
        }

        static void Say(string fmt, string key, GameObject sender, float delay)
        {
            // Does nothing on clients or before the plugin instance exists, because the coroutine
            // needs a MonoBehaviour host.
            if (!NetworkServer.active || !EchoProvidencePlugin.Instance) return;
            EchoProvidencePlugin.Instance.StartCoroutine(SayLater(fmt, T + key, sender, delay));
        }
        static IEnumerator SayLater(string fmt, string token, GameObject sender, float delay)
        {
            // With zero delay nothing is awaited, so the line is sent inside StartCoroutine.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Chat.SendBroadcastChat(new Chat.NpcChatMessage { baseToken = token, formatStringToken = fmt, sender = sender, sound = null });
        }

        static void Brother_Sight(On.RoR2.CharacterSpeech.BrotherSpeechDriver.orig_DoInitialSightResponse orig, RoR2.CharacterSpeech.BrotherSpeechDriver self)
        {
            var echo = Echo();
            // With no marked body, or within 60 s of the last intro, the original response plays;
            // otherwise the paired lines replace it.
            if (!echo || Time.time - lastMithrixIntro < 60f) { orig(self); return; }
            lastMithrixIntro = Time.time;
            // The integer upper bound is exclusive, giving 1 to 3; the same r picks the matching
            // reply.
            int r = UnityEngine.Random.Range(1, 4);
            Say(MithrixFmt, "MITHRIX_SEE_" + r, self.gameObject, 0f);
            Say(EchoFmt, "ECHO_TO_MITHRIX_" + r, echo.gameObject, 3.5f);
        }
        static void FalseSon_Sight(On.RoR2.CharacterSpeech.FalseSonBossSpeechDriver.orig_DoInitialSightResponse orig, RoR2.CharacterSpeech.FalseSonBossSpeechDriver self)
        {
            var echo = Echo();
            if (!echo || Time.time - lastFalseSonIntro < 60f) { orig(self); return; }
            lastFalseSonIntro = Time.time;
            int r = UnityEngine.Random.Range(1, 4);
            Say(FalseSonFmt, "FALSESON_SEE_" + r, self.gameObject, 0f);
            Say(EchoFmt, "ECHO_TO_FALSESON_" + r, echo.gameObject, 3.5f);
        }

        static void OnDeath(DamageReport r)
        {
            // Server only, so each death speaks once rather than on every client.
            if (!NetworkServer.active || r == null || !r.victimBody) return;
            try
            {
                string vict = r.victimBody.name;
                // When the marked body dies, the killer's object name prefix picks which boss
                // gloats; Range(1, 3) gives 1 or 2.
                if (r.victimBody.GetComponent<EchoProvPlayerMarker>() && r.victimBody.isPlayerControlled
                    && r.attackerBody)
                {
                    string atk = r.attackerBody.name;
                    if (atk.StartsWith("Brother")) Say(MithrixFmt, "MITHRIX_KILL_ECHO_" + UnityEngine.Random.Range(1, 3), r.attackerBody.gameObject, 0.6f);
                    else if (atk.StartsWith("FalseSonBoss")) Say(FalseSonFmt, "FALSESON_KILL_ECHO_" + UnityEngine.Random.Range(1, 3), r.attackerBody.gameObject, 0.6f);
                }
                else
                {
                    // Any other death only speaks if a marked body is still alive, and only for
                    // the two victim name prefixes below.
                    var echo = Echo();
                    if (!echo) return;
                    if (vict.StartsWith("BrotherHurtBody")) Say(EchoFmt, "ECHO_MITHRIX_DEFEATED_" + UnityEngine.Random.Range(1, 3), echo.gameObject, 1.5f);
                    else if (vict.StartsWith("FalseSonBossBodyBrokenLunarShard")) Say(EchoFmt, "ECHO_FALSESON_DEFEATED_" + UnityEngine.Random.Range(1, 3), echo.gameObject, 1.5f);
                }
            }
            catch (Exception e) { EchoProvidencePlugin.Log.LogWarning("dialogue: " + e.Message); }
        }

        static void Report_SetPlayerInfo(On.RoR2.UI.GameEndReportPanelController.orig_SetPlayerInfo orig, GameEndReportPanelController self, RunReport.PlayerInfo playerInfo, int playerIndex)
        {
            // The original runs first so the label set below overwrites its final message.
            orig(self, playerInfo, playerIndex);
            try
            {
                if (playerInfo == null || !EchoProvidencePlugin.bodyPrefab) return;
                var ending = self.displayData.runReport != null ? self.displayData.runReport.gameEnding : null;
                // Only for the obliteration ending, and only for the player whose body index
                // matches the plugin's body prefab.
                if (ending && ending == RoR2Content.GameEndings.ObliterationEnding &&
                    playerInfo.bodyIndex == BodyCatalog.FindBodyIndex(EchoProvidencePlugin.bodyPrefab))
                {
                    self.finalMessageLabel.SetText(Language.GetString(T + "OBLITERATE"), true);
                }
            }
            catch (Exception e) { EchoProvidencePlugin.Log.LogWarning("report text: " + e.Message); }
        }
    }
}
