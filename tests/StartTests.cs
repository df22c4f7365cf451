/*
 * Checks the mod's start-up through the Harness helper. Fresh loads the mod and exposes its start
 * log and MelonPreferences entries, while Play runs a scripted session of commands against a given
 * game directory and returns the output. Each Play test gets its own temporary directory, and any
 * files written into its UserData folder must be in place before Play, because the mod reads them
 * at start. All assertions are plain substring checks on that output or on files left behind.
 */
using System.IO;
using Il2Cpp;
using MelonLoader;
using Xunit;

namespace FunctionalShotgun.Tests {
    public class StartTests {
        [Fact]
        public void TheModLoadsWithItsSettings() {
            // Called first so that StartLog and the preference values reflect the load that Fresh
            // performs.
            Harness.Fresh();
            Assert.Contains("[TheGunWorksNow] TheGunWorksNow 2.0.3 loaded.", Harness.StartLog);
            Assert.Equal(12, MelonPreferences.GetEntry<int>("FunctionalShotgun", "PelletCount").Value);
            Assert.Equal("", MelonPreferences.GetEntry<string>("FunctionalShotgun", "HudFontName").Value);
            var shake = MelonPreferences.GetEntry<float>("FunctionalShotgun", "ShakeDegrees");
            Assert.Equal(1.6f, shake.DefaultValue);
            Assert.Equal(2.5f, shake.Value);   // from UserData/MelonPreferences.cfg
        }

        [Fact]
        public void TheSampleSessionHooksTheGunAndTheTrader() {
            // A new temporary directory keeps UserData files from other tests out of this session.
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The script path is relative to the test run's working directory and climbs four
            // levels to the stubs folder.
            string output = Harness.Play(dir, File.ReadAllText("../../../../stubs/Game/sample-session.txt"));
            Assert.Contains("Loading TheGunWorksNow v2.0.3", output);
            Assert.Contains("Shotgun hooks installed: 5", output);
            Assert.Contains("Hooked RpcLogic___svr_BuyItem_", output);
            Assert.Contains("Shop: added 'shotgun ammo'", output);
            Assert.Contains("Click chain: BuyItem(ShopItem:shotgun ammo | You (FFPlayer) | )", output);
            Assert.Contains("  Crawler: hp 100", output);
            Assert.Contains("loose items: Glowstick (lying here)", output);
            Assert.Contains("cursor: locked, hidden", output);
            Assert.Contains("toggle [ ] Hurt other players", output);   // HurtPlayers is off by default
        }

        [Fact]
        public void TheHurtPlayersSettingStartsTheMenuSwitch() {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            // The cfg holds only the FunctionalShotgun section with HurtPlayers set.
            File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), "[FunctionalShotgun]\nHurtPlayers = true\n");
            // The script presses F3 and then asks for status, which shows the switch as [x] when
            // the setting is on.
            Assert.Contains("toggle [x] Hurt other players", Harness.Play(dir, "key F3\nstatus\n"));
        }

        // The pocket shells file is read at start: one "save=count" line a save, bad lines skipped.
        [Fact]
        public void PocketShellsAreReadFromTheShellsFile() {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            File.WriteAllLines(Path.Combine(dir, "UserData", "FunctionalShotgun_shells.txt"),
                new[] { "junk", "=9", "(no save yet)=3", "other=oops", "slot=a=-4" });
            string output = Harness.Play(dir, "equip\nwait 3\nkey R\nwait 3\nstatus\n");
            Assert.Contains("SHELLS  2 / 2   +1", output);
            Assert.Contains("[speaker] 'shotgun_reload'", output);     // the first reload, before any shot
            // "slot=a=-4" is split at its last '=', as its rewrite as "slot=a=0" shows, and the
            // negative count is saved back as zero.
            Assert.Contains("slot=a=0", File.ReadAllText(Path.Combine(dir, "UserData", "FunctionalShotgun_shells.txt")));
        }
    }
}
