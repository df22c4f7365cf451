using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static FunctionalShotgun.Tests.Harness;

namespace FunctionalShotgun.Tests {
    public class GunTests {
        static string Hud() => Status("canvas:");
        static string Pocket() => File.ReadAllLines("UserData/FunctionalShotgun_shells.txt").Single();

        [Fact]
        public void ReloadLoadsShellsFromThePocket() {
            Fresh();
            Run("equip", "key R", "wait 3");
            Assert.Contains("SHELLS  0 / 2   +0", Hud());           // an empty pocket loads nothing
            BuyShells(1);
            string start = Run("key R");
            Assert.Contains("[speaker] 'shotgun_reload'", start);
            Assert.Contains("RELOADING...", Hud());
            Assert.EndsWith("=2", Pocket());                       // spent when the reload completes
            Run("wait 2.3");
            Assert.Contains("RELOADING...", Hud());                // the Abandoned One's 2.4 s
            Run("wait 0.2");
            Assert.Contains("SHELLS  2 / 2   +0", Hud());
            Assert.EndsWith("=0", Pocket());
        }

        [Fact]
        public void ReloadAmountsAndTimes() {
            Fresh();
            Run("equip");
            BuyShells(2);                                          // 4 shells
            Run("aim Brute", "wait 3", "key R", "wait 2.5", "fire");
            Run("wait 1", "key R", "wait 1.1");                    // one shell of room: half the time
            Assert.Contains("RELOADING...", Hud());
            Run("wait 0.2");
            Assert.Contains("SHELLS  2 / 2   +1", Hud());
            Set("ReloadSeconds", 0.5f);
            Run("fire", "wait 1", "fire", "wait 1", "key R", "wait 0.3");   // one shell left: half of ReloadSeconds
            Assert.Contains("SHELLS  1 / 2   +0", Hud());
        }

        [Fact]
        public void SafetyTogglesWithU() {
            Fresh();
            Set("StartWithSafetyOn", true);
            Run("equip", "wait 3");
            Assert.Contains("SAFETY ON  [U]", Hud());
            Run("key U");
            Assert.Contains("safety off  [U]", Hud());
            Run("unequip", "key U", "equip");                      // only with the gun in hand
            Assert.Contains("safety off  [U]", Hud());
        }

        [Fact]
        public void TheHudShowsWhileTheGunIsInHand() {
            Fresh();
            Run("equip", "wait 3");
            var text = UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.From(typeof(Il2CppTMPro.TMP_Text)))
                .OfType<Il2CppTMPro.TMP_Text>().Single(t => t.name == "Text");
            Assert.Equal("!FFUIManager", text.transform.root.name);
            Assert.StartsWith("<color=#FF6650>SHELLS  0 / 2   +0</color>", text.text);   // red while empty
            Run("unequip");
            Assert.DoesNotContain("SHELLS", Hud());
            // without a TextMeshPro font the OnGUI text stands in
            Fresh();
            UnityEngine.Object.Destroy(GameObject.Find("!FFUIManager/Objective"));
            Run("equip", "wait 3");
            Assert.Contains("label: SHELLS  0 / 2   +0 | label: SHELLS  0 / 2   +0 | label: safety off  [U]", Status("gui:"));
        }

        [Fact]
        public void TheF3MenuSwitches() {
            Fresh();
            Run("equip", "key F3");
            Assert.Equal("cursor: free, visible", Status("cursor:"));
            Run("click Infinite ammo", "click No shot cooldown", "click Instant reload", "key F3");
            Assert.Equal("cursor: locked, hidden", Status("cursor:"));
            Run("key R", "wait 3");
            Assert.Contains("SHELLS  2 / 2   +0", Hud());         // free shells, loaded at once
            Assert.Equal(2, Count(Run("aim Brute", "fire", "fire"), "[speaker] 'shotgun_blast"));
            Run("key F3", "click Infinite magazine");
            Assert.Contains("SHELLS  999 / 999", Hud());
            Run("click Infinite magazine", "key F3");
            Assert.Contains("SHELLS  2 / 2", Hud());                // cut back to MagazineSize
        }
    }
}
