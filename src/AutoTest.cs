using System.Collections;
using System.IO;
using RoR2;
using UnityEngine;

namespace EchoProvidencePlayable
{
    /// <summary>
    /// Dev-only driver (Debug.AutoTest): once a run with the Echo is under way, demos per AutoTestMode
    /// (kit | gallery | skin) with a screenshot after each step, then quits the game.
    /// </summary>
    public class AutoTest : MonoBehaviour
    {
        private string dir;
        private int shot;
        private LocalUser user;
        private CharacterBody body;

        private void Start() { StartCoroutine(Drive()); }

        private IEnumerator Drive()
        {
            dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "screenshots");
            string mode = EchoProvidencePlugin.cAutoTestMode.Value;
            EchoProvidencePlugin.Log.LogInfo("[autotest] mode " + mode);
            while ((user = LocalUserManager.GetFirstLocalUser()) == null) yield return null;
            // a locked Echo can't be played: nothing to demo
            if (!user.userProfile.HasUnlockable(SurvivorCatalog.FindSurvivorDef("EchoProvidence").unlockableDef))
            {
                EchoProvidencePlugin.Log.LogInfo("[autotest] the Echo is locked, nothing to demo");
                Application.Quit();
                yield break;
            }
            // the run is the player's to start
            while (!Run.instance || !(body = user.cachedBody) || !body.GetComponent<EchoProvPlayerMarker>()) yield return null;
            if (mode == "gallery") yield return Gallery();
            else if (mode == "skin") yield return Skin();
            else yield return Kit();
            EchoProvidencePlugin.Log.LogInfo("[autotest] done, quitting");
            Application.Quit();
        }

        private void Shot(string mode, string what)
        {
            string path = Path.Combine(dir, mode + "_" + (++shot) + "_" + what + ".png");
            ScreenCapture.CaptureScreenshot(path);
            EchoProvidencePlugin.Log.LogInfo("[autotest] " + path);
        }

        private static void Push(InputBankTest ib, int slot, bool down)
        {
            if (slot == 0) ib.skill1.PushState(down);
            else if (slot == 1) ib.skill2.PushState(down);
            else if (slot == 2) ib.skill3.PushState(down);
            else ib.skill4.PushState(down);
        }

        private IEnumerator Kit()
        {
            // the spawn intro holds the skills for 1.45 s
            yield return new WaitForSeconds(2f);
            var sl = body.skillLocator;
            var slots = new[] { sl.primary, sl.secondary, sl.utility, sl.special };
            for (int i = 0; i < slots.Length; i++)
            {
                foreach (var v in slots[i].skillFamily.variants)
                {
                    if (!user.userProfile.HasUnlockable(v.unlockableDef)) continue;
                    slots[i].SetBaseSkill(v.skillDef);
                    string name = v.skillDef.skillName.Replace("EchoProv", "").ToLowerInvariant();
                    // the meteor keeps charging on its own until it caps; the deluge charges while held
                    EchoMeteorCharge.TestHold = v.skillDef == EchoProvidencePlugin.meteorDef;
                    float hold = v.skillDef.activationState.stateType == typeof(EchoDelugeCharge) ? 1.5f : 0.1f;
                    yield return Use(i, hold, EchoMeteorCharge.TestHold ? 4.5f : 1.2f);
                    Shot("kit", name);
                    EchoMeteorCharge.TestHold = false;
                }
                if (i != 0 || !Souls.buff) continue;
                // full souls turn the next swing into the soul cleave, swung flat
                body.SetBuffCount(Souls.buff.buffIndex, Souls.Max);
                EchoSwingPlane.TestAngle = -90f;
                yield return Use(0, 0.1f, 1.2f);
                Shot("kit", "soul");
                EchoSwingPlane.TestAngle = float.NaN;
            }
        }

        /// <summary>A fresh enemy 12 m ahead, aim at it, press the slot for hold seconds, wait.</summary>
        private IEnumerator Use(int slot, float hold, float after)
        {
            var ib = body.inputBank;
            var enemy = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("LemurianMaster"),
                position = body.transform.position + Vector3.forward * 12f,
                rotation = Quaternion.LookRotation(-Vector3.forward),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            }.Perform().GetBody();
            ib.aimDirection = (enemy.corePosition - ib.aimOrigin).normalized;
            // the tracker looks again ten times a second
            yield return new WaitForSeconds(0.3f);
            Push(ib, slot, true);
            yield return null;
            Push(ib, slot, true);
            yield return new WaitForSeconds(hold);
            Push(ib, slot, false);
            yield return null;
            Push(ib, slot, false);
            yield return new WaitForSeconds(after);
        }

        private IEnumerator Gallery()
        {
            var sd = SurvivorCatalog.FindSurvivorDef("EchoProvidence");
            Instantiate(sd.displayPrefab, Vector3.zero, Quaternion.identity);
            // the portal rise lasts 1.75 s
            yield return new WaitForSeconds(2.5f);
            Shot("gallery", "display");
        }

        private IEnumerator Skin()
        {
            yield return new WaitForSeconds(2f);
            var msc = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            for (int i = 0; i < msc.skins.Length; i++)
            {
                if (!user.userProfile.HasUnlockable(msc.skins[i].unlockableDef)) continue;
                body.skinIndex = (uint)i;
                msc.ApplySkin(i);
                yield return new WaitForSeconds(0.5f);
                Shot("skin", msc.skins[i].name.Replace("EchoSkin", "").ToLowerInvariant());
            }
        }
    }
}
