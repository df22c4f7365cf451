using System.Linq;
using Il2Cpp;
using UnityEngine;
using Xunit;
using static FunctionalShotgun.Tests.Harness;

namespace FunctionalShotgun.Tests {
    public class ShootingTests {
        // the gun in hand with a full magazine, every pellet along the aim
        static Scene Armed() {
            var s = Fresh();
            Set("NeedShellsToReload", false);
            Set("SpreadWide", 0f);
            Run("equip");
            return s;
        }
        static int Shots(string output) => Count(output, "[speaker] 'shotgun_blast");

        [Fact]
        public void FireHurtsStunsAndSpendsAShell() {
            var s = Armed();
            Set("CloseKillPellets", 0);
            string shot = Run("aim Brute", "fire");
            Assert.Equal(1, Shots(shot));
            Assert.Equal(1, Count(shot, "Brute stunned for 1.2 s (sv_Stun)"));
            Assert.Contains("[game] Shotgun of You: shot sent to every machine.", shot);
            Assert.InRange(s.Brute.Condition.hp, 1f, 399f);
            Assert.Contains("SHELLS  1 / 2", Run("wait 3", "status"));
        }

        [Fact]
        public void PressesThatMustNotShoot() {
            Fresh();
            Run("equip", "aim Brute");
            Assert.Equal(0, Shots(Run("fire")));                  // empty magazine
            Armed();
            Run("aim Brute", "key U");
            Assert.Equal(0, Shots(Run("fire")));                  // safety on
            Run("key U", "key F3");
            Assert.Equal(0, Shots(Run("fire")));                  // menu open
            Run("key F3");
            Assert.Equal(1, Shots(Run("fire", "fire")));          // the second press is inside the cooldown
            Run("wait 1", "key R");
            Assert.Equal(0, Shots(Run("fire")));                  // reloading
        }

        [Fact]
        public void CloseRangeBonusFadesAndHeadshotsCountMore() {
            var s = Armed();
            Set("PelletCount", 1);
            Set("FalloffRange", 1f);                             // past 1 m the bonus has faded out
            Run("aim Crawler", "fire");
            Assert.Equal(86f, s.Crawler.Condition.hp, 3);
            Run("aim Crawler/Head", "wait 1", "fire");
            Assert.Equal(65f, s.Crawler.Condition.hp, 3);       // 14 x 1.5
            Set("FalloffRange", 30f);
            Run("aim Brute", "wait 1", "key R", "wait 3", "fire");
            float dealt = 400f - s.Brute.Condition.hp;           // about 20 m: 5x fading towards 1x at 30 m
            Assert.InRange(dealt, 14f * 2f, 14f * 2.6f);
        }

        [Fact]
        public void StunAndPointBlankKillHappenOncePerVolley() {
            var s = Armed();
            string far = Run("aim Brute", "fire");
            Assert.Equal(1, Count(far, "Brute stunned"));
            Assert.DoesNotContain("Brute died", far);             // beyond CloseKillRange
            string near = Run("aim Crawler", "wait 1", "fire");
            Assert.Equal(1, Count(near, "Crawler stunned"));
            Assert.Equal(1, Count(near, "Crawler died."));

            s = Armed();
            Set("CloseKillPellets", 0);
            Set("DamagePerPellet", 1f);
            Assert.DoesNotContain("Crawler died", Run("aim Crawler", "fire"));
            Assert.InRange(s.Crawler.Condition.hp, 1f, 99f);

            s = Armed();
            Set("KillMonsterAfterHits", 20);
            Set("DamagePerPellet", 1f);
            Assert.DoesNotContain("Brute died", Run("aim Brute", "fire"));
            Assert.Contains("Brute died", Run("wait 1", "fire")); // pellets 13 to 24: the 20th kills
        }

        [Fact]
        public void ClientsAskTheServer() {
            var s = Armed();
            Run("client");
            string shot = Run("aim Crawler", "fire");
            Assert.Contains("Crawler stunned for 1.2 s (echo_stun)", shot);
            Assert.DoesNotContain("sv_Stun", shot);
            Assert.Equal(0f, s.Crawler.Condition.hp);
            Run("host");
            Assert.Contains("Brute stunned for 1.2 s (sv_Stun)", Run("aim Brute", "wait 1", "fire"));
        }

        [Fact]
        public void WallsAndShutDoorsStopPellets() {
            var s = Armed();
            Run("aim Lurker", "fire", "aim Sleeper", "wait 1", "fire");
            Assert.Equal(100f, s.Lurker.Condition.hp);
            Assert.Equal(100f, s.Sleeper.Condition.hp);
            GameObject.Find("Door").GetComponent<FairyDoor>().Open = true;
            Run("key R", "wait 3", "fire");
            Assert.True(s.Sleeper.Condition.hp < 100f);
        }

        [Fact]
        public void ShotEffectsComeAndGo() {
            var s = Armed();
            Set("Volume", 0.5f);
            var cam = Camera.main.transform;
            string shot = Run("aim Brute", "fire");
            Quaternion aimed = Quaternion.LookRotation(s.Brute.transform.position + Vector3.up * 0.7f - cam.position);
            Assert.Contains("[speaker] 'shotgun_blast_0", shot);
            Assert.Contains("m away, volume 0.45", shot);       // the kit's 0.9 times Volume
            Assert.Contains(UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.From(typeof(UL_FastLight))).OfType<UL_FastLight>(),
                l => l.name == "ModShotgunFlash" && l.range == 9f);   // the game's muzzle light copied
            Assert.True(Quaternion.Angle(cam.rotation, aimed) > 0.5f);   // kick and shake
            string fx = Status("effects:");
            foreach (var part in new[] { "ModShotgunFlash x", "ModShotgunFlashU x", "Explosion(Clone) x", "ModShotgunBullet x", "ModShotgunSpark x" })
                Assert.Contains(part, fx);
            // impacts drop the smoke while ImpactSmoke is off; the muzzle copy keeps it
            var copies = UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.From(typeof(GameObject)))
                .OfType<GameObject>().Where(g => g.name == "Explosion(Clone)").ToList();
            Assert.Contains(copies, g => g.GetComponentsInChildren<ParticleSystem>(false).Length == 2);
            Assert.Contains(copies, g => g.GetComponentsInChildren<ParticleSystem>(false).Length == 3);
            Run("wait 2");
            Assert.Equal("effects:", Status("effects:"));
            Assert.True(Quaternion.Angle(cam.rotation, aimed) < 0.1f);
            // the barrel sparks live MuzzleSparkSeconds, the rest PixelSecondsV2
            Set("PixelSecondsV2", 0.1f);
            Set("MuzzleSparkSeconds", 3f);
            Run("fire", "wait 1");
            Assert.Equal("effects: ModShotgunSpark x22", Status("effects:"));
            // the light is written by member name: an enum member takes a number, a member a derived value
            var set = System.AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "FunctionalShotgun")
                .GetType("FunctionalShotgun.Bridge").GetMethod("Set");
            var label = new GameObject("Label").AddComponent<Il2CppTMPro.TextMeshProUGUI>();
            set.Invoke(null, new object[] { label, "alignment", 1028 });
            Assert.Equal(Il2CppTMPro.TextAlignmentOptions.BottomRight, label.alignment);
            set.Invoke(null, new object[] { s.Deck, "layoutParent", s.Gun.transform });   // a RectTransform
            Assert.Equal(s.Gun.transform, s.Deck.layoutParent);
        }

        [Fact]
        public void OtherPlayersAreHurtOnlyWhileTheMenuSaysSo() {
            var s = Armed();
            Run("aim Friend", "fire");
            Assert.False(s.Friend.Bleeding);
            Assert.Equal(100f, s.Friend.Condition.hp);
            Run("key F3", "click Hurt other players", "key F3", "wait 1");
            Assert.Contains("Bleeding: called FFPlayer.StartBleeding", Run("fire"));
            Assert.True(s.Friend.Bleeding && !s.Friend.Downed);
            Run("key R", "wait 3", "fire");
            Assert.True(s.Friend.Downed);
            Assert.True(s.Friend.Condition.hp > 0f);
            Run("wait 1", "fire");
            Assert.True(s.Friend.Condition.IsDead);
        }
    }
}
