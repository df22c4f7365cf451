// Stand-in for the game's level: one small scene with the local player and their shotgun,
// monsters, another player, a wall, a shut door, the Abandoned One's sound kits, firecrackers,
// a muzzle light, the supplier, the data deck, the save manager and the UI canvas.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;

namespace Il2Cpp {
    /// <summary>
    /// Builds the same small scene for every run. Build unloads the previous scene first. The
    /// shared assets are loaded only once: LoadAssets returns early once _click is set, and
    /// DontDestroyOnLoad keeps its prefabs across rebuilds. Prefabs stay inactive, and only the
    /// copies made by Instantiate are switched on. Each monster gets a solid body box and a trigger
    /// sphere on its head. The head sits on layer 2, Unity's Ignore Raycast layer, and links back
    /// to the monster's condition. The Abandoned One is built with its kits and muzzle light but
    /// left inactive.
    /// </summary>
    public class Scene {
        public FFPlayer You, Friend;
        public FFShotgun Gun, FriendGun;
        public FFAICore Crawler, Brute, Lurker, Sleeper;
        public FFTrader Trader;
        public FFDataDeck Deck;
        public FairyCoreManager Manager;

        static GameObject Make(string name, Transform parent, Vector3 local) {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }
        static AudioClip Clip(string name, float length) => new AudioClip { name = name, length = length };
        static FairyAudioKit Kit(string name, float volume, params AudioClip[] clips)
            => new FairyAudioKit { name = name, volume = volume, clips = new Il2CppReferenceArray<AudioClip>(clips) };
        static BoxCollider Box(GameObject go, Vector3 size) {
            var c = go.AddComponent<BoxCollider>();
            c.size = size;
            return c;
        }
        static AudioSource Source(Transform parent, string name, AudioClip clip) {
            var a = Make(name, parent, Vector3.zero).AddComponent<AudioSource>();
            a.clip = clip;
            return a;
        }

        // a body with its condition, hit box and chainsaw, or a player
        static FairyCondition Body(GameObject root, float hp) {
            var cond = root.AddComponent<FairyCondition>(); cond.hp = hp;
            root.AddComponent<FairyObject>().Condition = cond;
            return cond;
        }
        static FFAICore Monster(string name, Vector3 at, float hp) {
            var root = Make(name, null, at);
            var cond = Body(root, hp);
            var ai = root.AddComponent<FFAICore>(); ai.Condition = cond;
            Box(Make("Body", root.transform, new Vector3(0, 0.7f, 0)), new Vector3(0.8f, 1.4f, 0.8f));
            var head = Make("Head", root.transform, new Vector3(0, 1.6f, 0));
            var hitBox = head.AddComponent<SphereCollider>(); hitBox.radius = 0.22f; hitBox.isTrigger = true;
            head.layer = 2;
            var link = head.AddComponent<FairyConditionLink>(); link.head = true; link.LinkedToCondition = cond;
            var saw = Source(root.transform, "Chainsaw", Clip("chainsaw_idle", 4f)); saw.loop = true; saw.Play();
            return ai;
        }
        static FFPlayer Player(string name, Vector3 at, Quaternion facing, bool owner) {
            var root = Make(name, null, at); root.transform.rotation = facing;
            var p = root.AddComponent<FFPlayer>(); p.IsOwner = owner; p.Condition = Body(root, 100f);
            Box(Make("Body", root.transform, new Vector3(0, 0.9f, 0)), new Vector3(0.6f, 1.8f, 0.6f));
            return p;
        }
        static FFShotgun Shotgun(Transform holder, Vector3 local, FFPlayer owner, FairyAudioKit click) {
            var go = Make("Shotgun", holder, local);
            var g = go.AddComponent<FFShotgun>(); g.ffPlayer = owner; g.noAmmoClick = click;
            Source(go.transform, "Click", null);
            return g;
        }

        // Assets and prefabs are loaded once and outlive the scenes, as in the game.
        static FairyAudioKit _click, _gunfire, _impact;
        static AudioClip _reload;
        static ParticleSystem _explosion;
        static GameObject _gunPickup, _glowstick;
        static TMP_FontAsset _uiFont;
        static GameObject Prefab(string name) {
            var go = Make(name, null, Vector3.zero);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }
        static void LoadAssets() {
            if (_click != null) return;
            _click = Kit("Shotgun_NoAmmoClick", 0.8f, Clip("gun_click_empty", 0.3f));
            _gunfire = Kit("AbandonedOne_Gunfire", 0.9f, Clip("shotgun_blast_01", 1.5f), Clip("shotgun_blast_02", 1.5f));
            _impact = Kit("AbandonedOne_Impact", 0.6f, Clip("bullet_impact_01", 0.4f));
            _reload = Clip("shotgun_reload", 2.4f);
            var boom = Prefab("Explosion");
            _explosion = boom.AddComponent<ParticleSystem>();
            Source(boom.transform, "Bang", Clip("firecracker_bang", 1f));
            var sparks = Make("Sparks", boom.transform, Vector3.zero).AddComponent<ParticleSystem>().main;
            sparks.duration = 0.5f;
            var smoke = Make("Smoke", boom.transform, Vector3.zero).AddComponent<ParticleSystem>().main;
            smoke.startLifetimeMultiplier = 3f;
            _gunPickup = Prefab("Gun Pickup"); _gunPickup.AddComponent<FairyItem>();
            _glowstick = Prefab("Glowstick"); _glowstick.AddComponent<FairyItem>();
            _uiFont = new TMP_FontAsset { name = "GameFont SDF", sourceFontFile = new Font { name = "GameFont" } };
            new Font { name = "Arial" };
        }

        // A new scene: the old one is unloaded first.
        public static Scene Build() {
            UnityEngine.Object.UnloadScene();
            LoadAssets();
            var s = new Scene();
            var click = _click;

            s.You = Player("You", Vector3.zero, Quaternion.identity, true);
            s.You.money = 20000;
            var cam = Make("Camera", s.You.transform, new Vector3(0, 1.6f, 0)).AddComponent<Camera>();
            s.Gun = Shotgun(cam.transform, new Vector3(0.2f, -0.25f, 0.5f), s.You, click);

            s.Crawler = Monster("Crawler", new Vector3(0, 0, 5), 100f);
            s.Brute = Monster("Brute", new Vector3(5, 0, 20), 400f);
            s.Friend = Player("Friend", new Vector3(4, 0, 3), Quaternion.LookRotation(new Vector3(-4, 0, 2)), false);
            s.FriendGun = Shotgun(s.Friend.transform, new Vector3(0.2f, 1.2f, 0.4f), s.Friend, click);
            s.FriendGun.IsEquipped = true;

            Box(Make("Wall", null, new Vector3(-4, 1.5f, 6)), new Vector3(3, 3, 0.3f));
            s.Lurker = Monster("Lurker", new Vector3(-6, 0, 9), 100f);
            var door = Make("Door", null, new Vector3(6, 1.5f, 6));
            door.AddComponent<FairyDoor>();
            Box(door, new Vector3(2.4f, 3, 0.2f)).isTrigger = true;
            s.Sleeper = Monster("Sleeper", new Vector3(9, 0, 9), 100f);

            var ao = Make("The Abandoned One", null, new Vector3(-20, 0, 30));
            var aoAi = ao.AddComponent<FFTheAbandonedOneAI>();
            aoAi.gunfireAudioKit = _gunfire;
            aoAi.impactAudioKit = _impact;
            aoAi.reloadSource = Source(ao.transform, "Reload", _reload);
            aoAi.reloadTime = 2.4f;
            var light = Make("muzzle flash", ao.transform, new Vector3(0, 1.4f, 0.8f)).AddComponent<UL_FastLight>();
            light.intensity = 2.5f; light.range = 9f; light.color = new Color(1f, 0.8f, 0.5f);
            ao.SetActive(false);

            Make("Firecrackers", null, new Vector3(-2, 0, -1)).AddComponent<FFFirecrackers>().explosionEffect = _explosion;

            var loose = UnityEngine.Object.Instantiate(_glowstick); loose.name = "Glowstick (lying here)";
            loose.transform.position = new Vector3(1.5f, 0, 1); loose.SetActive(true);
            s.Trader = Make("Supplier", null, new Vector3(-3, 0, -3)).AddComponent<FFTrader>();
            s.Trader.shopItems = new Il2CppReferenceArray<FFTrader.ShopItem>(new[] {
                new FFTrader.ShopItem { itemName = "Gun", itemCost = 15000, itemDescription = "A gun.", itemSprite = new Sprite { name = "gun_icon" }, prefab = _gunPickup },
                new FFTrader.ShopItem { itemName = "Glowstick", itemCost = 200, itemDescription = "Light for a while.", itemSprite = new Sprite { name = "glowstick_icon" }, prefab = _glowstick },
            });
            s.Deck = Make("Data Deck", null, new Vector3(-3, 1, -2.5f)).AddComponent<FFDataDeck>();
            s.Deck.layoutParent = Make("Shop Layout", s.Deck.transform, Vector3.zero).transform;
            s.Manager = Make("Core Manager", null, Vector3.zero).AddComponent<FairyCoreManager>();

            var ui = Make("!FFUIManager", null, Vector3.zero);
            ui.AddComponent<Canvas>();
            var label = Make("Objective", ui.transform, Vector3.zero).AddComponent<TextMeshProUGUI>();
            label.font = _uiFont;
            label.text = "Survive the night";
            return s;
        }
    }
}
