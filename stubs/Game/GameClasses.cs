// Stand-in for the game's own classes that the mod looks up by name: players, bodies, monsters,
// doors, the joke shotgun, sound kits, the supplier's shop, loose items, the save manager and the
// TextMeshPro labels. Each does the game's own plain part; the mod's work comes through its hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2Cpp {
    /// <summary>
    /// Gives the game's classes the plain behaviour that the commands drive. Damage clamps hp at
    /// zero. A stun keeps whichever end time is later. The shotgun only plays a random clip from
    /// its no-ammo kit. A purchase runs from the buy button through BuyItem and svr_BuyItem to the
    /// server logic. That logic refuses an unknown item, a missing buyer or too little money.
    /// Otherwise it deducts the cost, spawns the item's prefab one unit in front of the buyer and
    /// calls the empty post-purchase hook. The shop rows are built once, on the first OpenShop.
    /// </summary>
    public static class InstanceFinder {
        // true as host; the `client` command makes it false
        public static bool IsServerStarted { get; set; } = true;
    }

    static class Find {
        internal static IEnumerable<T> All<T>() where T : UnityEngine.Object
            => UnityEngine.Object.FindObjectsOfType(Il2CppType.From(typeof(T))).OfType<T>();
        internal static FFPlayer LocalPlayer => All<FFPlayer>().FirstOrDefault(p => p.IsOwner);
    }

    public class FairyCondition : MonoBehaviour {
        public FairyCondition(IntPtr pointer) : base(pointer) { }
        public FairyCondition() : base() { }
        public float hp { get => Get(100f); set => Set(value); }
        public bool IsDead => hp <= 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(float amount, FFPlayer attacker) => hp = Math.Max(0f, hp - amount);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void echo_SubtractHp(float amount) => hp = Math.Max(0f, hp - amount);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() { hp = 0f; Console.WriteLine("[game] " + name + " was killed."); }
    }

    public class FairyConditionLink : MonoBehaviour {
        public FairyConditionLink(IntPtr pointer) : base(pointer) { }
        public FairyConditionLink() : base() { }
        public bool head { get => Get(false); set => Set(value); }
        public FairyCondition LinkedToCondition { get => Get<FairyCondition>(); set => Set(value); }
    }

    public class FairyObject : MonoBehaviour {
        public FairyObject(IntPtr pointer) : base(pointer) { }
        public FairyObject() : base() { }
        public FairyCondition Condition { get => Get<FairyCondition>(); set => Set(value); }
    }

    public class FFPlayer : MonoBehaviour {
        public FFPlayer(IntPtr pointer) : base(pointer) { }
        public FFPlayer() : base() { }
        public bool IsOwner { get => Get(false); set => Set(value); }
        public FairyCondition Condition { get => Get<FairyCondition>(); set => Set(value); }
        public int money { get => Get(0); set => Set(value); }
        public bool Bleeding { get => Get(false); set => Set(value); }
        public bool Downed { get => Get(false); set => Set(value); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBleeding() { Bleeding = true; Console.WriteLine("[game] " + name + " is bleeding."); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDowned(bool downed) { Downed = downed; Console.WriteLine("[game] " + name + (downed ? " is downed." : " got up.")); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeath() => Console.WriteLine("[game] " + name + " died.");
    }

    public class FFAICore : MonoBehaviour {
        public FFAICore(IntPtr pointer) : base(pointer) { }
        public FFAICore() : base() { }
        public FairyCondition Condition { get => Get<FairyCondition>(); set => Set(value); }
        public float StunnedUntil { get => Get(-1f); set => Set(value); }
        public bool IsDead => Condition != null && Condition.IsDead;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void sv_Stun(float seconds) => Stun(seconds, "sv_Stun");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void echo_stun(float seconds) => Stun(seconds, "echo_stun");
        void Stun(float seconds, string via) {
            StunnedUntil = Math.Max(StunnedUntil, Time.time + seconds);
            Console.WriteLine("[game] " + name + " stunned for " + seconds.ToString("0.0") + " s (" + via + ").");
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die() { if (Condition != null) Condition.hp = 0f; Console.WriteLine("[game] " + name + " died."); }
    }

    public class FairyDoor : MonoBehaviour {
        public FairyDoor(IntPtr pointer) : base(pointer) { }
        public FairyDoor() : base() { }
        public bool Open { get => Get(false); set => Set(value); }
        public bool Opening { get => Get(false); set => Set(value); }
    }

    public class FairyAudioKit : ScriptableObject {
        public FairyAudioKit(IntPtr pointer) : base(pointer) { }
        public FairyAudioKit() : base() { }
        public Il2CppReferenceArray<AudioClip> clips { get => Get<Il2CppReferenceArray<AudioClip>>(); set => Set(value); }
        public float volume { get => Get(1f); set => Set(value); }
        public AudioClip GetRandomSound() {
            if (clips == null || clips.Length == 0) return null;
            return clips[Math.Min(clips.Length - 1, (int)(UnityEngine.Random.value * clips.Length))];
        }
    }

    // The joke gun: a left click only ever plays its no-ammo click.
    public class FFShotgun : MonoBehaviour {
        public FFShotgun(IntPtr pointer) : base(pointer) { }
        public FFShotgun() : base() { }
        public FFPlayer ffPlayer { get => Get<FFPlayer>(); set => Set(value); }
        public bool IsEquipped { get => Get(false); set => Set(value); }
        public FairyAudioKit noAmmoClick { get => Get<FairyAudioKit>(); set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void local_OnEquip() => IsEquipped = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEquipmentUsed() => PlayClick();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void echo_TryShoot() { PlayClick(); svr_TryShoot(); }
        // the server sends the shot to every machine: here, this one
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void svr_TryShoot() { Console.WriteLine("[game] " + name + " of " + (ffPlayer != null ? ffPlayer.name : "?") + ": shot sent to every machine."); obr_TryShoot(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void obr_TryShoot() { }

        void PlayClick() {
            var src = GetComponentsInChildren<AudioSource>(true).FirstOrDefault();
            var clip = noAmmoClick != null ? noAmmoClick.GetRandomSound() : null;
            if (src == null || clip == null) return;
            src.clip = clip; src.volume = noAmmoClick.volume; src.Play();
        }
    }

    public class FFTheAbandonedOneAI : MonoBehaviour {
        public FFTheAbandonedOneAI(IntPtr pointer) : base(pointer) { }
        public FFTheAbandonedOneAI() : base() { }
        public FairyAudioKit gunfireAudioKit { get => Get<FairyAudioKit>(); set => Set(value); }
        public FairyAudioKit impactAudioKit { get => Get<FairyAudioKit>(); set => Set(value); }
        public AudioSource reloadSource { get => Get<AudioSource>(); set => Set(value); }
        public float reloadTime { get => Get(2f); set => Set(value); }
    }

    public class FFFirecrackers : MonoBehaviour {
        public FFFirecrackers(IntPtr pointer) : base(pointer) { }
        public FFFirecrackers() : base() { }
        public ParticleSystem explosionEffect { get => Get<ParticleSystem>(); set => Set(value); }
    }

    public class UL_FastLight : MonoBehaviour {
        public UL_FastLight(IntPtr pointer) : base(pointer) { }
        public UL_FastLight() : base() { }
        public float intensity { get => Get(1f); set => Set(value); }
        public float range { get => Get(10f); set => Set(value); }
        public Color color { get => Get(Color.white); set => Set(value); }
    }

    public class FairyItem : MonoBehaviour {
        public FairyItem(IntPtr pointer) : base(pointer) { }
        public FairyItem() : base() { }
    }

    public class FFTrader : MonoBehaviour {
        public FFTrader(IntPtr pointer) : base(pointer) { }
        public FFTrader() : base() { }

        public class ShopItem : Il2CppSystem.Object {
            public ShopItem(IntPtr pointer) : base(pointer) { }
            public ShopItem() : base() { }
            public string itemName { get => Get(""); set => Set(value); }
            public int itemCost { get => Get(0); set => Set(value); }
            public string OriginalItemName { get => Get(""); set => Set(value); }
            public int OriginalCost { get => Get(0); set => Set(value); }
            public string itemDescription { get => Get(""); set => Set(value); }
            public bool saleAllowed { get => Get(true); set => Set(value); }
            public bool isHidden { get => Get(false); set => Set(value); }
            public Sprite itemSprite { get => Get<Sprite>(); set => Set(value); }
            public GameObject prefab { get => Get<GameObject>(); set => Set(value); }
            public string ShopId => "item_" + itemName.ToLowerInvariant().Replace(' ', '_');
            public override string ToString() => itemName;
        }

        public Il2CppReferenceArray<ShopItem> shopItems { get => Get<Il2CppReferenceArray<ShopItem>>(); set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ShopItem FindShopItemById(string id) => shopItems.FirstOrDefault(i => i.ShopId == id);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ShopItem FindShopItem(string itemName) => shopItems.FirstOrDefault(i => string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuyItem(ShopItem item, FFPlayer buyer) => svr_BuyItem(item.ShopId, buyer);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void svr_BuyItem(string id, FFPlayer buyer) => RpcLogic___svr_BuyItem_2166136261(id, buyer);

        // the server: takes the money and spawns the item by the buyer
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___svr_BuyItem_2166136261(string id, FFPlayer buyer) {
            var item = FindShopItemById(id);
            if (item == null || buyer == null || buyer.money < item.itemCost) {
                Console.WriteLine("[game] purchase of '" + id + "' refused (" + (item == null ? "no such item" : "not enough money") + ").");
                return;
            }
            buyer.money -= item.itemCost;
            if (item.prefab != null) {
                var go = UnityEngine.Object.Instantiate(item.prefab);
                go.transform.position = buyer.transform.position + buyer.transform.forward;
                go.SetActive(true);
            }
            Console.WriteLine("[game] " + buyer.name + " bought '" + item.itemName + "' for " + item.itemCost + ".");
            RpcLogic___obr_PostPurchase_2166136261(id, buyer);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___obr_PostPurchase_2166136261(string id, FFPlayer buyer) { }
    }

    public class FFDataDeck : MonoBehaviour {
        public FFDataDeck(IntPtr pointer) : base(pointer) { }
        public FFDataDeck() : base() { }
        public bool InitializedShop { get => Get(false); set => Set(value); }
        public Il2CppReferenceArray<FFUIShopItem> _uiShopItems { get => Get<Il2CppReferenceArray<FFUIShopItem>>(); set => Set(value); }
        public Transform layoutParent { get => Get<Transform>(); set => Set(value); }

        // the first opening builds one row per catalogue item
        public void OpenShop() {
            if (InitializedShop) return;
            var rows = new List<FFUIShopItem>();
            foreach (var item in Find.All<FFTrader>().First().shopItems) {
                var row = new GameObject("Slot " + item.itemName);
                row.transform.SetParent(layoutParent, false);
                var ui = row.AddComponent<FFUIShopItem>();
                ui.SetAsItem(item, this);
                var btn = new GameObject("Buy Button");
                btn.transform.SetParent(row.transform, false);
                btn.AddComponent<FFShopBuyBtn>().shopItem = ui;
                rows.Add(ui);
            }
            _uiShopItems = new Il2CppReferenceArray<FFUIShopItem>(rows.ToArray());
            InitializedShop = true;
        }
    }

    public class FFUIShopItem : MonoBehaviour {
        public FFUIShopItem(IntPtr pointer) : base(pointer) { }
        public FFUIShopItem() : base() { }
        public FFTrader.ShopItem ItemData { get => Get<FFTrader.ShopItem>(); set => Set(value); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAsItem(FFTrader.ShopItem item, FFDataDeck deck) => ItemData = item;
        // selecting a row shows its description
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLeftClick() => Console.WriteLine("[game] shop: " + ItemData.itemName + " (" + ItemData.itemCost + ") - " + ItemData.itemDescription.Replace("\n", " "));
    }

    public class FFShopBuyBtn : MonoBehaviour {
        public FFShopBuyBtn(IntPtr pointer) : base(pointer) { }
        public FFShopBuyBtn() : base() { }
        public FFUIShopItem shopItem { get => Get<FFUIShopItem>(); set => Set(value); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLeftClick() => Find.All<FFTrader>().First().BuyItem(shopItem.ItemData, Find.LocalPlayer);
    }

    public class FairyCoreManager : MonoBehaviour {
        public FairyCoreManager(IntPtr pointer) : base(pointer) { }
        public FairyCoreManager() : base() { }
        public string CurrentSave { get => Get(""); set => Set(value); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLoadGame(string saveName) { CurrentSave = saveName; Console.WriteLine("[game] loaded save '" + saveName + "'."); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSaveGame(string saveName) { CurrentSave = saveName; Console.WriteLine("[game] saved as '" + saveName + "'."); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NewGame() { CurrentSave = ""; Console.WriteLine("[game] new game."); }
    }
}

namespace Il2CppTMPro {
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, BottomRight = 1028 }

    public class TMP_FontAsset : ScriptableObject {
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
        public TMP_FontAsset() : base() { }
        public Font sourceFontFile { get => Get<Font>(); set => Set(value); }
    }

    /// <summary>
    /// TMP_Text derives straight from MonoBehaviour here and can be added as a component as it is,
    /// while in TextMeshPro it is abstract and derives from MaskableGraphic.
    /// </summary>
    public class TMP_Text : MonoBehaviour {
        public TMP_Text(IntPtr pointer) : base(pointer) { }
        public TMP_Text() : base() { }
        public TMP_FontAsset font { get => Get<TMP_FontAsset>(); set => Set(value); }
        public float fontSize { get => Get(36f); set => Set(value); }
        public bool richText { get => Get(true); set => Set(value); }
        public bool raycastTarget { get => Get(true); set => Set(value); }
        public TextAlignmentOptions alignment { get => Get(TextAlignmentOptions.TopLeft); set => Set(value); }
        public string text { get => Get(""); set => Set(value); }
    }

    public class TextMeshProUGUI : TMP_Text {
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
        public TextMeshProUGUI() : base() { }
    }
}
