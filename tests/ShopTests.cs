using System.IO;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Xunit;
using static FunctionalShotgun.Tests.Harness;

namespace FunctionalShotgun.Tests {
    public class ShopTests {
        static FFTrader.ShopItem Ammo(Scene s) => s.Trader.shopItems.Single(i => i.itemName == "shotgun ammo");

        [Fact]
        public void ShellsJoinTheSuppliersShop() {
            var s = Fresh();
            var original = s.Trader.shopItems.Where(i => i.itemName != "shotgun ammo").ToArray();
            Run("wait 2");
            var ammo = Ammo(s);
            Assert.Equal(8000, ammo.itemCost);
            Assert.Contains("2 per case", ammo.itemDescription);
            Assert.Equal(original[0].itemSprite, ammo.itemSprite);
            Assert.Equal(original[1].prefab, ammo.prefab);
            // a catalogue rebuilt without it: the game's lookups still find it
            s.Trader.shopItems = new Il2CppReferenceArray<FFTrader.ShopItem>(original);
            Assert.Same(ammo, s.Trader.FindShopItemById("item_shotgun_ammo"));
            Assert.Same(ammo, s.Trader.FindShopItem("Shotgun Ammo"));
            Assert.Null(s.Trader.FindShopItem("rocket"));
            // the shop built before it joined gets a row copied from the game's own
            s.Deck.OpenShop();
            Assert.Contains("Shop: built a shop row for 'shotgun ammo' (copied 'Slot Glowstick', buy button found)", Run("wait 2"));
            Assert.Contains("You bought 'shotgun ammo' for 8000.", Run("buy shotgun ammo"));
        }

        [Fact]
        public void BuyingShellsFillsThePocketAndRemovesTheSpawnedItem() {
            var s = Fresh();
            string bought = BuyShells(1);
            Assert.Contains("Bought a shell case: 2 shells in your pocket.", bought);
            Assert.Contains("Removed the purchase's stand-in item 'Glowstick(Clone)'", bought);
            Assert.Equal(12000, s.You.money);
            Assert.Equal("loose items: Glowstick (lying here)", Status("loose items:"));
            Run("equip", "wait 3");
            Assert.Contains("+2", Status("canvas:"));
            // other items still buy as before
            string glow = Run("buy glowstick", "wait 5");
            Assert.DoesNotContain("Bought a shell case", glow);
            Assert.Equal(11800, s.You.money);
            Assert.Equal("loose items: Glowstick (lying here), Glowstick(Clone)", Status("loose items:"));
        }

        [Fact]
        public void OnlyTheBuyersClientGetsTheShells() {
            var s = Fresh();
            Run("wait 2");
            s.Friend.money = 20000;
            s.Trader.BuyItem(Ammo(s), s.Friend);
            string after = Run("wait 1");
            Assert.Equal(12000, s.Friend.money);
            Assert.DoesNotContain("Bought a shell case", after);
            Assert.Contains("Removed the purchase's stand-in item 'Glowstick(Clone)'", after);
            Run("equip", "wait 3");
            Assert.Contains("+0", Status("canvas:"));
            s.You.money = 100;
            Assert.Contains("purchase of 'item_shotgun_ammo' refused (not enough money)", Run("buy shotgun ammo"));
            Assert.Contains("No spawned item to remove after buying 'shotgun ammo'.", Run("wait 5"));
        }

        [Fact]
        public void PocketShellsFollowTheSaves() {
            Fresh();
            Run("load slot1");
            BuyShells(1);
            Assert.Equal("slot1=2", File.ReadAllText("UserData/FunctionalShotgun_shells.txt").Trim());
            Assert.DoesNotContain("reset", Run("save slot1"));     // the save in use: nothing changes
            Assert.Contains("Pocket shells reset to 0 (switched to another save)", Run("save slot2"));
            BuyShells(1);
            Assert.Contains("Pocket shells reset to 0 (save loaded)", Run("load slot2"));
            Assert.Equal("", File.ReadAllText("UserData/FunctionalShotgun_shells.txt").Trim());
        }

        [Fact]
        public void DeathAndNewGamesClearThePocket() {
            var s = Fresh();
            BuyShells(1);
            Assert.Contains("Pocket shells reset to 0 (save reset: NewGame)", Run("newgame"));
            s.You.money = 20000;
            BuyShells(1);
            string died = Run("die", "wait 1.5");
            Assert.Equal(1, Count(died, "Pocket shells reset to 0"));  // the hook and the health check: one reset
            s.You.Condition.hp = 100f;
            BuyShells(1);
            Run("wait 1");
            s.You.Condition.hp = 0f;                                   // health 0 without the death hook
            Assert.Contains("Pocket shells reset to 0 (died (health 0))", Run("wait 1"));
        }
    }
}
