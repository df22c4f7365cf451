using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using UnityEngine;
using Xunit;
using static FunctionalShotgun.Tests.Harness;

namespace FunctionalShotgun.Tests {
    public class SoundTests {
        static int Shots(string output) => Count(output, "[speaker] 'shotgun_blast");
        static float _during = -1f;
        static void SeeVolume(object __instance) => _during = ((FFShotgun)__instance).noAmmoClick.volume;
        static AudioSource Click(Scene s) => s.Gun.GetComponentsInChildren<AudioSource>(true).Single();

        [Fact]
        public void OtherPlayersShotsArePlayedAndFinishedHere() {
            var s = Fresh();
            string heard = Run("remote-fire");
            Assert.Equal(3, Shots(heard));                              // RemoteSoundBoost
            Assert.Contains("volume 1.00", heard);
            Assert.Contains("ModShotgunFlash x", Status("effects:"));
            Assert.Equal(0f, s.Crawler.Condition.hp);                  // the host finishes it
            // far away it is pulled to 7 m; our own shots are played once
            s.Friend.transform.position = new Vector3(30, 0, 30);
            Assert.Contains("7.0 m away, volume 1.00", Run("wait 0.5", "remote-fire"));
            Set("NeedShellsToReload", false);
            Assert.Equal(1, Shots(Run("equip", "aim Brute", "fire")));
            // a client shows the shot but leaves the kill to the host
            s = Fresh();
            Run("client", "remote-fire");
            Assert.Equal(100f, s.Crawler.Condition.hp);
        }

        [Fact]
        public void HostKillsOnlyInTheConeInRangeAndInSight() {
            var s = Fresh();
            Assert.Equal(3, Shots(Run("remote-fire", "remote-fire")));  // one shot seen twice
            Assert.Equal(3, Shots(Run("wait 0.3", "remote-fire")));
            s = Fresh();
            var friend = s.Friend.transform;
            friend.rotation = Quaternion.LookRotation(new Vector3(-4, 0, 2)) * Quaternion.Euler(0, 30, 0);
            Run("remote-fire");
            Assert.Equal(100f, s.Crawler.Condition.hp);                 // outside the cone
            friend.position = new Vector3(9, 0, 2);
            friend.rotation = Quaternion.LookRotation(new Vector3(-9, 0, 3));
            Run("wait 0.5", "remote-fire");
            Assert.Equal(100f, s.Crawler.Condition.hp);                 // beyond CloseKillRange
            friend.position = new Vector3(-3.5f, 0, 3.5f);
            friend.rotation = Quaternion.LookRotation(new Vector3(-2.5f, 0, 5.5f));
            Run("wait 0.5", "remote-fire");
            Assert.Equal(100f, s.Lurker.Condition.hp);                  // behind the wall
            GameObject.Find("Wall").SetActive(false);
            Run("wait 0.5", "remote-fire");
            Assert.Equal(0f, s.Lurker.Condition.hp);
        }

        [Fact]
        public void TheDryFireClickOnlySoundsWhenTheGunIsEmpty() {
            var s = Fresh();
            var kit = s.Gun.noAmmoClick;
            Run("wait 0.1");
            Assert.Equal(0f, kit.volume);                               // not in hand
            Run("equip", "wait 0.1");
            Assert.Equal(0.8f, kit.volume);                             // in hand, ready, empty
            Run("fire");
            Assert.Contains("'gun_click_empty' on Shotgun (volume 0.80)", Status("playing:"));
            Run("key U", "wait 0.1");
            Assert.Equal(0f, kit.volume);                               // safety on
            // muted while Friend's shot goes through, then given back
            var harmony = new HarmonyLib.Harmony("tests.click");
            harmony.Patch(typeof(FFShotgun).GetMethod("obr_TryShoot"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SoundTests).GetMethod(nameof(SeeVolume), BindingFlags.NonPublic | BindingFlags.Static)) { priority = HarmonyLib.Priority.Last });
            Run("key U", "wait 0.1", "remote-fire");
            harmony.UnpatchAll("tests.click");
            Assert.Equal(0f, _during);
            Run("wait 0.1");
            Assert.Equal(0.8f, kit.volume);
            BuyShells(1);
            Run("key R", "wait 0.1");
            Assert.Equal(0f, kit.volume);                               // reloading
            Set("ExtraClickClipNames", "chainsaw");
            Run("wait 3", "aim Brute", "fire");
            Assert.False(Click(s).isPlaying);                           // a real shot stops the click
            Assert.DoesNotContain("chainsaw", Status("playing:"));
        }

        [Fact]
        public void AClientsEmptyPressClicksHereAndIsNotSent() {
            var s = Fresh();
            Run("client", "equip", "wait 0.1");
            string press = Run("fire");
            Assert.Contains("[speaker] 'gun_click_empty' 0.6 m away, volume 0.80", press);
            Assert.DoesNotContain("shot sent to every machine", press);
            s = Fresh();
            Set("NeedShellsToReload", false);
            Run("client", "equip", "aim Brute", "wait 0.1");
            Assert.Contains("[game] Shotgun of You: shot sent to every machine.", Run("fire"));
        }

        [Fact]
        public void DeadMonstersFallSilent() {
            var s = Fresh();
            var saw = s.Brute.GetComponentsInChildren<AudioSource>(true).Single();
            Run("kill Brute", "wait 1");
            Assert.True(saw.isPlaying);                                 // a fresh death is left alone
            Run("wait 5");
            Assert.False(saw.isPlaying);
            Assert.False(saw.enabled);
            s.Brute.Condition.hp = 100f;
            Run("wait 1");
            Assert.True(saw.enabled);
            Assert.Contains("'chainsaw_idle' on Crawler", Status("playing:"));
        }

        [Fact]
        public void F9WritesTheResearchFile() {
            Fresh();
            string path = "UserData/FunctionalShotgun_research.txt";
            File.Delete(path);
            Run("equip", "unequip", "key F9");
            Assert.False(File.Exists(path));                            // only with the gun in hand
            Run("equip", "wait 2", "key F9");
            string text = File.ReadAllText(path);
            foreach (var part in new[] { "== matching types", "TYPE Il2Cpp.FFTrader", "== live instances", "INSTANCE FFTrader",
                                          "- 'shotgun ammo' cost=8000", "== gun click kit", "TYPE Il2Cpp.FairyAudioKit",
                                          "== player / condition methods", "Void StartBleeding()", "== local player", "== fonts", "Font GameFont" })
                Assert.True(text.Contains(part), part);
        }
    }
}
