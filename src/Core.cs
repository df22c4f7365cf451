using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace FunctionalShotgun {

    public partial class Core : MelonMod {

        /// <summary>
        /// The running mod instance, set in OnInitializeMelon. The static Harmony patch methods use
        /// it to reach instance members such as TryFire, PlaySound and HarmonyInstance, and several
        /// of them return early while it is still null.
        /// </summary>
        private static Core I;
        
        // ---------------- settings ----------------
        static MelonPreferences_Entry<int> PPellets, PMag, PRemoteBoost;
        /// <summary>
        /// Every entry is created in OnInitializeMelon and read through .Value at each use rather
        /// than copied once. The exception is HurtPlayers, which only seeds the _cHurt menu switch.
        /// </summary>
        static MelonPreferences_Entry<float> PDamage, PHead, PRange, PSpread, PFireDelay, PReload, PStun, PVolume;
        static MelonPreferences_Entry<int> PKillAfter;
        static MelonPreferences_Entry<bool> PInfinite, PHurtPlayers, PSuppressClick, PHud, PTracers, PFirecracker;
        static MelonPreferences_Entry<float> PCloseRange, PCloseMult, PFalloff;
        static MelonPreferences_Entry<float> PFlashInt, PFlashRange, PBulletSpeed, PBulletLen, PFxScale, PFxSeconds, PFlashDist, PShakeSec, PShakeDeg;
        static MelonPreferences_Entry<int> PBeads, PSparks, PImpactSparks, PBlood;
        static MelonPreferences_Entry<float> PSparkSec, PRecoilDeg, PRecoilBack, PPixelSec, PPixelSize, PPelletRadius;
        static MelonPreferences_Entry<bool> PImpactSmoke, PDryLocal;
        static MelonPreferences_Entry<bool> PSilenceDead;
        /// <summary>
        /// _menuOpen blocks firing and frees the cursor. The _c flags are the F3 menu switches:
        /// _cFree skips the pocket shell count on reload, _cNoCd zeroes the shot cooldown and turns
        /// off recoil, _cMag makes Mag 999, _cInstant finishes reloads at once, and _cHurt lets
        /// pellets reach HitPlayer.
        /// </summary>
        static bool _menuOpen, _cFree, _cNoCd, _cMag, _cInstant, _cHurt;
        static MelonPreferences_Entry<float> PBeadHold, PBeadFade;
        static MelonPreferences_Entry<float> PImpactScale, PImpactSec;
        static MelonPreferences_Entry<bool> PStartSafe, PNeedShells, PAddShop;
        static MelonPreferences_Entry<int> PShellCost, PShellsPerCase;
        /// <summary>
        /// Both strings are matched case-insensitively as substrings. PFont is matched against
        /// loaded font names in GameFont. PExtraClick is split on commas, each part trimmed, and
        /// matched against playing clip names in SweepClicks.
        /// </summary>
        static MelonPreferences_Entry<string> PFont, PExtraClick;
        static MelonPreferences_Entry<int> PCloseKillPellets;
        
        // ---------------- state ----------------
        static object _gun;                       // FFShotgun instance (the one being held)
        /// <summary>
        /// Per-gun state keyed by the held gun's Unity instance id. G creates entries on demand,
        /// and ResetShells and SaveNamePost clear the whole map, so each gun's ammo starts again
        /// from -1 after a death or a save change.
        /// </summary>
        static readonly Dictionary<int, GunSt> _gst = new Dictionary<int, GunSt>();
        /// <summary>
        /// _nextPatchTry is TryPatch's retry time in real seconds and _nextAssetScan is FindAssets'
        /// retry time in game seconds. _aiReload holds the reload time read from the
        /// FFTheAbandonedOneAI instance; it stays -1 until found, and StartReload uses 2.2 s while
        /// it is not positive.
        /// </summary>
        static float _nextPatchTry, _nextAssetScan, _aiReload = -1f;
        static bool _patched;
        /// <summary>
        /// Pellet hits per monster instance id, used for KillMonsterAfterHits on the host.
        /// HitMonster removes an entry when the monster is killed at the limit, so a revived
        /// monster starts counting from zero.
        /// </summary>
        static readonly Dictionary<int, int> _aiHits = new Dictionary<int, int>();
        /// <summary>
        /// Audio kits and clips found by FindAssets. Kits are played through their GetRandomSound;
        /// the clips are fallbacks used when no kit was found.
        /// </summary>
        static object _kitFire, _kitImpact, _kitReload;
        static AudioClip _clipFire, _clipReload;
        static Material _tracerMat;
        /// <summary>
        /// _pressReload is looked up once, guarded by _prSearched, in ReloadPressed.
        /// _loggedDamageFail limits the damage and kill failure messages to a single log line for
        /// the whole session.
        /// </summary>
        static MethodInfo _pressReload;
        static bool _prSearched, _loggedDamageFail;

        // Silencing the shotgun's own dry-fire click
        static object _clickKit;
        /// <summary>
        /// _clickKit and _clickVol are the kit SetClickVolume muted and its volume before muting.
        /// _muteUntil is the game time up to which RemotePrefix keeps muting the click for our own
        /// shots and RemotePostfix holds off restoring it.
        /// </summary>
        static float _clickVol = 1f, _muteUntil;
        static object _gateKit;
        /// <summary>
        /// ClickGate state. _gateScan throttles the kit search to once a second, _gateOrig is the
        /// volume to give the click when it is due, and _gateSet is the last volume written; it
        /// starts at -1 so the first pass always writes.
        /// </summary>
        static float _gateScan, _gateOrig = -1f, _gateSet = -1f;
        static bool _gateErr;
        static int _diagN;
        static int _buyLog;
        /// <summary>
        /// _lastLocalShot starts 10 s in the past so EchoPrefix's 0.25 s window after a shot is
        /// closed at startup. _justFired tells UsedPostfix that Fire ran during this press.
        /// </summary>
        static float _lastLocalShot = -10f;
        static bool _justFired;
        static int _dryLogs;
        /// <summary>
        /// _sweepUntil is the game time up to which OnLateUpdate keeps calling SweepClicks every
        /// frame. _clickNames collects exact clip names from the gun's noAmmoClick kit, and
        /// _seenPlaying caps the 'Playing during shot' log at 30 distinct clip/object pairs.
        /// </summary>
        static float _sweepUntil;
        static readonly HashSet<string> _clickNames = new HashSet<string>();
        static readonly HashSet<string> _seenPlaying = new HashSet<string>();
        static bool _clickLogged, _stopLogged;

        /// <summary>
        /// Counters that cap how many times each kind of diagnostic line is written to the log.
        /// </summary>
        static int _sendLogs;
        static int _hitboxLogs;
        static int _killLogs, _hostKillLogs;
        /// <summary>
        /// Cache of IsFlesh answers by collider instance id. It is emptied wholesale once it holds
        /// more than 3000 entries.
        /// </summary>
        static readonly Dictionary<int, bool> _fleshCache = new Dictionary<int, bool>();
        /// <summary>
        /// Hits taken by each other player, keyed by instance id, with the time of the last one.
        /// HitPlayer uses this to step through bleed, downed and kill.
        /// </summary>
        static readonly Dictionary<int, PlayerHits> _playerHits = new Dictionary<int, PlayerHits>();
        /// <summary>
        /// _aiCache is the monster list SilenceDead rebuilds every 4 s. _deadAt is when each
        /// monster's GameObject was first seen dead. _hushed holds the monsters whose audio was
        /// switched off, so that audio is re-enabled if they come back to life.
        /// </summary>
        static readonly List<object> _aiCache = new List<object>();
        static readonly Dictionary<int, float> _deadAt = new Dictionary<int, float>();
        static readonly HashSet<int> _hushed = new HashSet<int>();
        static float _aiScan, _deadScan;
        static int _hushLogs;
        /// <summary>
        /// Last time a remote shot was handled, per gun GameObject. RemoteShot drops repeats within
        /// 0.3 s because several hooked RPC methods can report the same shot.
        /// </summary>
        static readonly Dictionary<int, float> _remoteLast = new Dictionary<int, float>();
        static int _remoteLogs;

        // ---- the supplier's shop ----
        const string ShopName = "shotgun ammo";
        /// <summary>
        /// _mineItem is our ShopItem, which LookupPost returns for failed lookups. _shopId is its
        /// ShopId once read and empty until then; IsMine and LookupPost skip id matching while it
        /// is empty.
        /// </summary>
        static object _mineItem;                  // our ShopItem (also served by the lookup fallback)
        static string _shopId = "";
        static bool _lookupLogged, _shopHooked;
        static float _shopNext;
        /// <summary>
        /// Instance ids of the FairyItems that existed just before our purchase ran. FindStandIn
        /// skips them so only an item spawned by the purchase can be picked.
        /// </summary>
        static readonly HashSet<int> _itemSnap = new HashSet<int>();
        /// <summary>
        /// _despawnFrom to _despawnUntil is the game-time window in which DespawnTick looks for the
        /// spawned item. _despawnFrom starts at -1 so nothing happens until a purchase sets it, and
        /// _despawnDone ends the window early.
        /// </summary>
        static float _despawnUntil, _despawnFrom = -1f;
        static bool _despawnDone;
        static int _traceN;
        /// <summary>
        /// _buyer is the second argument of the purchase RPC, which FindStandIn uses to prefer the
        /// item nearest to it. _standIn and _standInAt are the picked item and the time it was
        /// picked.
        /// </summary>
        static object _buyer;
        static object _standIn;
        static float _standInAt;
        /// <summary>
        /// Key of the current save in _shellsBySave. Until SaveNamePost sees a save name, shells
        /// are counted under this initial key.
        /// </summary>
        static string _saveKey = "(no save yet)";
        static Dictionary<string, int> _shellsBySave;
        static bool _saveHooked;
        static float _saveHookNext;
        /// <summary>
        /// _lastDeath stamps the last shell reset caused by a death, so DeathPost and PollDeath
        /// don't reset twice within 2 s. _deadSeen makes PollDeath react only when health first
        /// reaches 0.
        /// </summary>
        static float _lastDeath;
        static bool _deadSeen;
        static float _deadPoll;
        /// <summary>
        /// HookDeath installs its patches once, retrying every 4 s of real time until FFPlayer
        /// exists.
        /// </summary>
        static bool _deathHooked;
        static float _deathHookNext;

        // ---------------- HUD / menu ----------------
        static readonly Rect _menuRect = new Rect(70, 70, 390, 250);
        /// <summary>
        /// IMGUI styles for the fallback HUD, built on their first use in OnGUI.
        /// </summary>
        GUIStyle _hud, _hudSmall;
        static Font _font;
        static float _fontScan;
        /// <summary>
        /// TextMeshPro HUD state. _hudGo is its root object and _hudTmp the TextMeshProUGUI
        /// wrapper. _hudFail turns the TMP path off for good after an error, _hudRetry spaces
        /// retries 3 s apart, and _hudLast stops unchanged text from being written again.
        /// </summary>
        static GameObject _hudGo;
        static object _hudTmp;
        static bool _hudFail, _hudReady;
        static float _hudRetry;
        static string _hudLast;

        /// <summary>
        /// _fireFx is the firecracker explosion ParticleSystem copied for muzzle and impact
        /// effects; it is searched for every 6 s until found. _fxLogged is shared by several effect
        /// methods, so only the first failure among them is logged.
        /// </summary>
        static object _fireFx;
        static float _fxScan;
        static bool _fxLogged, _poolLogged;
        
        // ---------------- effects ----------------

        static readonly string[] BadWords = { "reload", "click", "empty", "swing", "cock", "pump", "dry", "melee", "chain" };
        /// <summary>
        /// Tracers in flight, advanced and removed by UpdateBullets.
        /// </summary>
        static readonly List<Bul> _buls = new List<Bul>();

        /// <summary>
        /// The UL_FastLight type, if present, plus the intensity, range and colour copied from a
        /// game muzzle light. _flInt stays -1 until a copy succeeds, and LightFlash uses the
        /// FlashIntensity and FlashRange settings until then.
        /// </summary>
        static Type _tFL;
        static float _flInt = -1f, _flRange;
        static Color _flCol = new Color(1f, 0.72f, 0.35f);
        static float _flScan;
        static bool _fxNamesLogged;
        /// <summary>
        /// Flash lights that are fading out, advanced by UpdateFlashes.
        /// </summary>
        static readonly List<Fl> _fls = new List<Fl>();

        /// <summary>
        /// Emitter names matching this are treated as smoke when ImpactSmoke is off.
        /// </summary>
        static readonly Regex _smokeRx = new Regex("smoke|dust|fog|cloud|puff|haze|mist", RegexOptions.IgnoreCase);
        static Material _sparkMat;
        /// <summary>
        /// _spk holds live sparks and beads. _spkFree holds finished ones kept for reuse, so a new
        /// spark does not always need a new GameObject.
        /// </summary>
        static readonly List<Spk> _spk = new List<Spk>();
        static readonly Stack<Spk> _spkFree = new Stack<Spk>();
        /// <summary>
        /// _shakeApplied is the rotation added to the camera last frame and _shakeSet the camera
        /// rotation right after it, so UpdateShake can undo exactly its own kick. _recPitch and
        /// _recYaw are the recoil angles still left to settle.
        /// </summary>
        static bool _shakeHave;
        static float _shakeStart = -10f;
        static Quaternion _shakeApplied = Quaternion.identity, _shakeSet = Quaternion.identity;
        static float _recPitch, _recYaw;

        public static void Log(string s) => MelonLogger.Msg(s);

        // ================= gun state =================
        
        class GunSt { public bool Reloading, Safe; public float ReloadDone, NextShot; public int Ammo = -1, LoadCount = 1; }
        /// <summary>
        /// GunSt holds per-gun reload, safety, cooldown and ammo, with Ammo -1 meaning not yet
        /// filled and LoadCount the shells the current reload will add. PlayerHits is one victim's
        /// hit count and the time of the last hit.
        /// </summary>
        class PlayerHits { public int N; public float T; }
        /// <summary>
        /// One tracer running from A along Dir for Dist metres. T is how far its head has
        /// travelled, Len is the streak length, and Speed is in metres per second.
        /// </summary>
        class Bul { public GameObject Go; public LineRenderer Lr; public Vector3 A, Dir; public float Dist, T, Speed, Len; public bool Hit; }
        /// <summary>
        /// One fading flash: either a Unity Light in U or a UL_FastLight component in Comp, set
        /// through Bridge. I0 is its starting intensity and Life its lifetime.
        /// </summary>
        class Fl { public GameObject Go; public object Comp; public Light U; public float T, Life, I0; }
        /// <summary>
        /// One spark or bead, with position, velocity, age and lifetime, gravity and drag, start
        /// and end widths, and colours. Trail 0 draws a square of fixed screen size; a Trail above
        /// 0 draws a streak along its velocity.
        /// </summary>
        class Spk { public GameObject Go; public LineRenderer Lr; public Vector3 P, V; public float T, Life, Grav, Drag, W0, W1, Trail; public Color C0, C1; }
        /// <summary>
        /// Magazine size: 999 while the infinite-magazine switch is on, otherwise the setting with
        /// a floor of 1, so MagazineSize 0 gives 1.
        /// </summary>
        static int Mag => _cMag ? 999 : Math.Max(1, PMag.Value);
        /// <summary>
        /// State of the gun in _gun, created on first use. With no gun, or a destroyed one, it
        /// falls back to the entry under id 0. A new entry takes its safety from StartWithSafetyOn
        /// and starts with Ammo -1, which callers fill on first use.
        /// </summary>
        static GunSt G {
            get {
                int id = 0; var o = _gun as UnityEngine.Object; if (o != null) id = o.GetInstanceID();
                if (!_gst.TryGetValue(id, out GunSt s)) { s = new GunSt { Safe = PStartSafe != null && PStartSafe.Value }; _gst[id] = s; }
                return s;
            }
        }

        // ================= lifecycle =================

        public override void OnInitializeMelon() {
            I = this;
            var c = MelonPreferences.CreateCategory("FunctionalShotgun");
            PPellets   = c.CreateEntry("PelletCount", 12, "Pellets per shot");
            PDamage    = c.CreateEntry("DamagePerPellet", 14f, "Damage per pellet");
            PHead      = c.CreateEntry("HeadshotMultiplier", 1.5f, "Headshot damage multiplier");
            PRange     = c.CreateEntry("Range", 80f, "Max range in metres");
            PSpread    = c.CreateEntry("SpreadWide", 0.13f, "Pellet spread - the wider, the bigger the area a shot can hit (0.075 is about 4 degrees)");
            PFireDelay = c.CreateEntry("FireDelaySeconds", 0.85f, "Seconds between shots");
            PMag       = c.CreateEntry("MagazineSize", 2, "Shells before a reload");
            PInfinite  = c.CreateEntry("InfiniteAmmo", false, "Never run out of shells");
            PReload    = c.CreateEntry("ReloadSeconds", 0f, "Reload time (0 = use the Abandoned One's reload time)");
            PHurtPlayers = c.CreateEntry("HurtPlayers", false, "Pellets damage other players");
            _cHurt = PHurtPlayers.Value;   // the F3 menu switch starts from the setting
            PStun      = c.CreateEntry("StunMonsterSeconds", 1.2f, "Seconds a monster is stunned per volley that hits it (0 = off)");
            PKillAfter = c.CreateEntry("KillMonsterAfterHits", 0, "Host only: kill a monster after this many pellet hits (0 = never)");
            PSuppressClick = c.CreateEntry("SilenceDryFireClick", true, "Silence the joke gun's own no-ammo click while the gun has shells (and for other players' shots)");
            PVolume      = c.CreateEntry("Volume", 1f, "Gun sound volume multiplier");
            PRemoteBoost = c.CreateEntry("RemoteSoundBoost", 3, "How many times louder other players' gunfire is (1-6)");
            PHud       = c.CreateEntry("ShowAmmoHud", true, "Show shells / reload text while holding the gun");
            PTracers   = c.CreateEntry("Tracers", true, "Draw pellet tracers");
            PCloseRange= c.CreateEntry("CloseKillRange", 7f, "Metres: inside this range enough pellets kill the target outright");
            PCloseKillPellets = c.CreateEntry("CloseKillPellets", 3, "Pellets that must hit one target inside CloseKillRange to kill it");
            PCloseMult = c.CreateEntry("CloseDamageMultiplier", 5f, "Damage multiplier at point blank (fades to 1x at FalloffRange)");
            PFalloff   = c.CreateEntry("FalloffRange", 30f, "Metres at which the point-blank bonus has faded out");
            PFlashInt  = c.CreateEntry("FlashIntensity", 3f, "Muzzle light intensity (used when the game's own muzzle light can't be copied)");
            PFlashRange= c.CreateEntry("FlashRange", 14f, "Muzzle light range");
            PBulletSpeed = c.CreateEntry("BulletSpeed", 170f, "Visual bullet speed (m/s)");
            PBulletLen   = c.CreateEntry("BulletLength", 1.8f, "Visual bullet streak length (m)");
            PFirecracker = c.CreateEntry("UseFirecrackerEffect", true, "Reuse the firecrackers' explosion particles for the muzzle flash and impacts");
            PFxScale     = c.CreateEntry("FlashScaleV2", 1.8f, "Size of the reused firecracker flash (1 = the firecracker's normal size)");
            PFlashDist   = c.CreateEntry("FlashDistance", 4f, "How far in front of you (towards where you aim) the flash appears, metres");
            PBeads       = c.CreateEntry("BeadCountV2", 34, "Fast yellow bullet beads that rip past when you fire (0 = off)");
            PSparks      = c.CreateEntry("MuzzleSparks", 22, "Slower sparks that spray out of the barrel and burn out (0 = off)");
            PSparkSec    = c.CreateEntry("MuzzleSparkSeconds", 0.55f, "Roughly how long the barrel sparks live before they fade away");
            PImpactSparks= c.CreateEntry("ImpactSparks", 6, "Sparks thrown off where each pellet hits (0 = off)");
            PPixelSec    = c.CreateEntry("PixelSecondsV2", 0.55f, "Roughly how long the yellow pixels fly before they fade away");
            PPixelSize   = c.CreateEntry("PixelSize", 1f, "Size multiplier for all the little pixels (1 = normal)");
            PBlood       = c.CreateEntry("BloodParticles", 4, "Blood specks per hit on a monster or player (0 = off)");
            PRecoilDeg   = c.CreateEntry("RecoilDegrees", 2.6f, "How far the camera kicks up when you fire (0 = off)");
            PRecoilBack  = c.CreateEntry("RecoilRecoverSpeed", 13f, "How fast the camera settles back after the kick (higher = quicker)");
            PSilenceDead = c.CreateEntry("SilenceDeadMonsters", true, "Game bug fix: shut up dead monsters still revving chainsaws / playing radio chatter");
            PShakeSec    = c.CreateEntry("ShakeSeconds", 0.5f, "Camera shake length when you fire (0 = off)");
            PShakeDeg    = c.CreateEntry("ShakeDegrees", 1.6f, "Camera shake strength in degrees");
            PBeadHold    = c.CreateEntry("BeadHoldSeconds", 0.10f, "Seconds the yellow beads stay fully bright");
            PBeadFade    = c.CreateEntry("BeadFadeSeconds", 0.10f, "Seconds the yellow beads then take to fade out");
            PImpactScale = c.CreateEntry("ImpactExplosionScaleV2", 1f, "Size of the firecracker pop where pellets hit");
            PDryLocal    = c.CreateEntry("KeepDryClicksLocal", true, "An empty / blocked click is not sent to other players (so they never see a phantom shot)");
            PImpactSmoke = c.CreateEntry("ImpactSmoke", false, "Keep the firecracker smoke on pellet hits (off = just the pop)");
            PPelletRadius= c.CreateEntry("PelletRadius", 0.07f, "Pellet thickness in metres for hitting monsters/players (0 = thin ray)");
            PImpactSec   = c.CreateEntry("ImpactExplosionSeconds", 0.20f, "How long the tiny hit explosions last");
            PStartSafe   = c.CreateEntry("StartWithSafetyOn", false, "Safety starts switched on (U toggles it while holding the gun)");
            PNeedShells  = c.CreateEntry("NeedShellsToReload", true, "Reloading uses shells bought at the supplier (false = unlimited free shells)");
            PAddShop     = c.CreateEntry("AddShopItem", true, "Add 'shotgun ammo' to the ECD supplier's shop");
            PShellCost   = c.CreateEntry("ShellCaseCost2", 8000, "Price of one shell case at the supplier");
            PShellsPerCase = c.CreateEntry("ShellsPerCase", 2, "Shells you get per case bought");
            PFont          = c.CreateEntry("HudFontName", "", "Part of a font name to force for the on-screen text (empty = copy the game's UI font)");
            PExtraClick    = c.CreateEntry("ExtraClickClipNames", "", "Comma separated clip names to also silence (see 'Playing during shot' lines in the log)");
            PFxSeconds = c.CreateEntry("FlashSeconds", 0.10f, "How long the firecracker flash is visible, in seconds");
            // Reads the saved pocket-shell counts for every save key into _shellsBySave before any
            // save name is known.
            LoadShells();

            LoggerInstance.Msg("TheGunWorksNow 2.0.3 loaded. Equip the shotgun and left click.");
        }

        // Hook the shotgun's OnEquipmentUsed once FFShotgun exists
        void TryPatch() {
            // Runs at most every 3 s of real time until FFShotgun can be found, then runs its body
            // once. _patched is set before patching, so a patch that fails is not retried.
            if (_patched || Time.realtimeSinceStartup < _nextPatchTry) return;
            _nextPatchTry = Time.realtimeSinceStartup + 3f;
            var tSg = Bridge.FindTypeByName("FFShotgun");
            if (tSg == null) return;
            _patched = true;
            int n = 0;
            // Patch methods are looked up by name among Core's non-public static methods, so these
            // strings must match the method names declared below.
            var post = new HarmonyMethod(typeof(Core).GetMethod("UsedPostfix", BindingFlags.NonPublic | BindingFlags.Static));
            var pre  = new HarmonyMethod(typeof(Core).GetMethod("UsePrefix", BindingFlags.NonPublic | BindingFlags.Static));
            var echoPre = new HarmonyMethod(typeof(Core).GetMethod("EchoPrefix", BindingFlags.NonPublic | BindingFlags.Static));
            var eqPost = new HarmonyMethod(typeof(Core).GetMethod("EquipPostfix", BindingFlags.NonPublic | BindingFlags.Static));
            var remotePre  = new HarmonyMethod(typeof(Core).GetMethod("RemotePrefix",  BindingFlags.NonPublic | BindingFlags.Static));
            var remotePost = new HarmonyMethod(typeof(Core).GetMethod("RemotePostfix", BindingFlags.NonPublic | BindingFlags.Static));
            // Only methods declared on FFShotgun itself are considered. OnEquipmentUsed and
            // echo_TryShoot both get UsedPostfix, so a press that goes through either path runs
            // TryFire.
            foreach (var m in tSg.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                try {
                    if (m.Name == "OnEquipmentUsed") { HarmonyInstance.Patch(m, prefix: pre, postfix: post); n++; Log("Hooked " + m.Name); }
                    else if (m.Name == "echo_TryShoot") { HarmonyInstance.Patch(m, prefix: echoPre, postfix: post); n++; Log("Hooked " + m.Name + " (dry clicks stay local)"); }
                    else if (m.Name == "local_OnEquip") { HarmonyInstance.Patch(m, postfix: eqPost); n++; Log("Hooked " + m.Name); }
                    else if (m.Name.StartsWith("RpcLogic___obr_TryShoot") || m.Name.StartsWith("RpcReader___Observers_obr_TryShoot")
                             || m.Name == "obr_TryShoot" || m.Name == "svr_TryShoot" || m.Name.StartsWith("RpcLogic___svr_TryShoot")) {
                        // THE multiplayer hook: every machine gets obr_TryShoot when ANY player shoots.
                        // The game doesn't play that sound anywhere - we do it here, positioned properly.
                        HarmonyInstance.Patch(m, prefix: remotePre, postfix: remotePost); n++; Log("Hooked " + m.Name);
                    }
                } catch (Exception e) { Log("Hook failed " + m.Name + ": " + e.Message); }
            }
            // n counts every method patched, including each RPC variant the prefix tests matched.
            Log("Shotgun hooks installed: " + n + " (expected 4)");
        }

        // ---------------- silencing the dry-fire click ----------------
        // The game's own noAmmoClick kit plays whenever you cannot fire (empty mag).
        // With shells, a real shot, an NPC's shot, or another player's shot there is
        // no reason for it - silence it unless FFShotgun itself says the click is due.

        // Muting keeps the kit and the volume it had, unless it is already muted by us; unmuting
        // gives that volume back.
        static void SetClickVolume(object gun, bool mute) {
            // Mute stores the kit and its volume only when no kit is stored yet or the kit still
            // has sound, so muting an already muted kit does not overwrite the saved volume with
            // 0. Unmute writes the saved volume back and forgets the kit.
            try {
                if (mute) {
                    var kit = Bridge.Get(gun, "noAmmoClick"); if (kit == null) return;
                    object v = Bridge.Get(kit, "volume");
                    if (_clickKit == null || (v is float f && f > 0f)) { _clickKit = kit; _clickVol = v is float fv ? fv : 1f; }
                    Bridge.Set(kit, "volume", 0f);
                } else if (_clickKit != null) { Bridge.Set(_clickKit, "volume", _clickVol); _clickKit = null; }
            } catch (Exception e) { if (!_gateErr) { _gateErr = true; Log("SetClickVolume: " + e.Message); } }
        }
        // Keep the joke gun's dry-fire click silenced except when YOUR gun really is empty.
        static void ClickGate() {
            // Runs every frame from OnUpdate. It finds the noAmmoClick kit once, then sets its
            // volume to _gateOrig only when the local gun is equipped, not reloading, not on
            // safety, not on infinite ammo and at exactly 0 shells, and to 0 in every other case.
            try {
                if (!PSuppressClick.Value) return;
                // The kit is searched again when it is missing or its Unity object has been
                // destroyed. The held gun is tried first, then live FFShotgun instances, then all
                // loaded ones.
                if (_gateKit == null || (_gateKit as UnityEngine.Object) == null) {
                    if (Time.realtimeSinceStartup < _gateScan) return;
                    _gateScan = Time.realtimeSinceStartup + 1f;
                    var tSg = Bridge.FindTypeByName("FFShotgun");
                    if (tSg == null) return;
                    object any = _gun ?? Bridge.Instances(tSg).FirstOrDefault() ?? Bridge.InstancesAll(tSg).FirstOrDefault();
                    if (any == null) return;
                    _gateKit = Bridge.Get(any, "noAmmoClick");
                    if (_gateKit == null) return;
                    object v = Bridge.Get(_gateKit, "volume");
                    // A volume of 0 or less, or one that is not a float, is replaced by 0.3 so the
                    // empty click can still be heard when it is due.
                    _gateOrig = (v is float f && f > 0) ? f : 0.3f;
                    Log("Dry-fire click kit found (volume " + _gateOrig + "); it will be silenced except when your shotgun is empty.");
                }
                // Example: 0 shells, safety off and not reloading give want = _gateOrig; 1 shell
                // gives want = 0, so the click is silent.
                float want = (_gun != null && GunActive() && !G.Reloading && !G.Safe && !PInfinite.Value && G.Ammo == 0)
                    ? _gateOrig : 0f;
                // The kit is written only when the wanted volume changes, so it is touched once
                // per state change rather than every frame.
                if (Mathf.Abs(want - _gateSet) > 0.0001f) { Bridge.Set(_gateKit, "volume", want); _gateSet = want; }
            } catch (Exception e) {
                if (!_gateErr) { _gateErr = true; Log("ClickGate: " + e.Message); }
            }
        }

        // Will this trigger press actually fire / reload / be ignored?
        static bool WillFire(object gun) {
            // Predicts whether a press will do anything for the local player. It returns false for
            // someone else's gun, during a reload or cooldown, or when empty without infinite
            // ammo, and true while the safety is on. Any exception counts as won't fire.
            try {
                // With neither ffPlayer nor Actor set, the gun is treated as ours.
                var ow = Bridge.Get(gun, "ffPlayer") ?? Bridge.Get(gun, "Actor");
                if (ow != null && !Bridge.IsOwner(ow)) return false;   // someone else's shotgun
                if (G.Safe) return true;                               // safety shows "SAFE"
                if (G.Reloading || Time.time < G.NextShot) return false;
                return PInfinite.Value || G.Ammo != 0;
            } catch { return false; }
        }

        // Runs on every machine for every shotgun - this is also the path clients use
        // when they press the trigger themselves. Keep clients' own dry clicks local.
        static bool EchoPrefix(object __instance) {
            UsePrefix(__instance);   // work out the dry-click suppression exactly like a normal click
            // Returning false from this Harmony prefix skips echo_TryShoot while its UsedPostfix
            // still runs. That is how a press that would not fire is kept off the network.
            try {
                // With KeepDryClicksLocal off, or before preferences exist, the original always
                // runs.
                if (PDryLocal == null || !PDryLocal.Value) return true;
                var ow = Bridge.Get(__instance, "ffPlayer") ?? Bridge.Get(__instance, "Actor");
                if (ow != null && !Bridge.IsOwner(ow)) return true;   // a remote player's shotgun
                // mirror TryFire's checks
                if (G.Ammo < 0) G.Ammo = PNeedShells.Value ? 0 : Math.Max(1, Mag);
                // These are TryFire's conditions plus the menu check, so the press goes through
                // only when TryFire will actually fire it.
                if (!_menuOpen && !G.Safe && !G.Reloading && Time.time >= G.NextShot && (PInfinite.Value || G.Ammo > 0))
                    return true;                                       // would really fire
                // Within 0.25 s after a real local shot, a press is swallowed quietly, with no
                // empty sound and no log line.
                if (Time.time - _lastLocalShot < 0.25f) return false;
                // dry is true only for a truly empty magazine. Presses blocked by the safety, a
                // reload or the cooldown are swallowed without the click sound.
                bool dry = !_menuOpen && !G.Safe && !G.Reloading && !PInfinite.Value && !(G.Ammo > 0);
                // The empty click plays locally; returning false keeps the shot RPC from going out.
                if (dry && I != null) I.PlaySound(Bridge.Get(__instance, "noAmmoClick"), null,
                    (__instance as Component) != null ? ((Component)__instance).transform.position
                    : (Camera.main != null ? Camera.main.transform.position : Vector3.zero));
                // Only the first four swallowed presses are logged.
                if (_dryLogs++ < 4)
                    Log("Click without a shot kept local (" + (dry ? "empty" : G.Safe ? "safety on" : G.Reloading ? "reloading" : "cooldown") + ") - other players won't see it.");
                return false;
            } catch { return true; }
        }

        /// <summary>
        /// Prefix on OnEquipmentUsed, also called from EchoPrefix. It records the pressed gun as
        /// _gun when it is ours or has no known owner. If the press will do something, it mutes the
        /// dry click for 1.2 s and starts the sweep that stops click sounds already playing.
        /// </summary>
        static void UsePrefix(object __instance) {
            // remember which gun was used
            try { var ow = Bridge.Get(__instance, "ffPlayer") ?? Bridge.Get(__instance, "Actor"); if (ow == null || Bridge.IsOwner(ow)) _gun = __instance; } catch { }
            if (!PSuppressClick.Value) return;
            // Mute the click when this press will do something.
            if (_diagN++ < 6) Log("UsePrefix: willFire=" + WillFire(__instance) + " ammo=" + G.Ammo + " reloading=" + G.Reloading + " safe=" + G.Safe + " nextShot-in=" + (G.NextShot - Time.time));
            if (WillFire(__instance)) {
                SetClickVolume(__instance, true);
                _muteUntil = Time.time + 1.2f;
                StartSweep(__instance);
            }
        }

        // Read the gun's own "no ammo" sound kit so we silence exactly ITS clips.
        static void CollectClickClips(object gun) {
            // Fills _clickNames from the gun's noAmmoClick kit so SweepClicks can stop exactly
            // those clips. It logs on the first call and again only when new names appear.
            try {
                var kit = Bridge.Get(gun, "noAmmoClick");
                if (kit == null) { if (!_clickLogged) { _clickLogged = true; Log("CollectClickClips: this gun has no noAmmoClick kit."); } return; }
                int before = _clickNames.Count;
                // Eight draws from GetRandomSound. A failed call is skipped, and the returned clip
                // is read from Bridge.LastRet.
                for (int i = 0; i < 8; i++) {
                    if (!Bridge.CallBest(kit, "GetRandomSound")) continue;
                    var c = Bridge.LastRet as AudioClip;
                    if (c != null) _clickNames.Add(c.name);
                }
                // also harvest any clip references stored directly in the kit
                foreach (var f in kit.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    AddClipsFrom(SafeGet(() => f.GetValue(kit)));
                foreach (var pr in kit.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (pr.GetIndexParameters().Length == 0) AddClipsFrom(SafeGet(() => pr.GetValue(kit, null)));
                if (!_clickLogged || _clickNames.Count != before)
                    { _clickLogged = true; Log("Click kit clips: " + (_clickNames.Count == 0 ? "(none found, using name matching)" : string.Join(", ", _clickNames))); }
            } catch (Exception e) { if (!_clickLogged) { _clickLogged = true; Log("CollectClickClips: " + e.Message); } }
        }
        /// <summary>
        /// Runs a getter and returns null instead of throwing.
        /// </summary>
        static object SafeGet(Func<object> f) { try { return f(); } catch { return null; } }
        /// <summary>
        /// Takes a single AudioClip, or walks anything Bridge.Enumerate can iterate and keeps the
        /// AudioClips in it. Strings, floats, ints and bools are skipped without trying.
        /// </summary>
        static void AddClipsFrom(object v) {
            if (v == null) return;
            var c = v as AudioClip; if (c != null) { _clickNames.Add(c.name); return; }
            if (v is string || v is float || v is int || v is bool) return;
            try { foreach (var e in Bridge.Enumerate(v)) { var ac = e as AudioClip; if (ac != null) _clickNames.Add(ac.name); } } catch { }
        }

        /// <summary>
        /// Refreshes the click names, sweeps once now, and keeps sweeping in each late update for
        /// the next 0.7 s.
        /// </summary>
        static void StartSweep(object gun) {
            CollectClickClips(gun);              // gives us this gun's exact click clips
            _sweepUntil = Time.time + 0.7f;
            SweepClicks();
        }

        /// <summary>
        /// An exact name from the gun's kit wins. Otherwise any clip whose lowercased name contains
        /// click, dryfire, dry_fire or empty counts; for example 'Gun_Empty_01' is treated as a
        /// click.
        /// </summary>
        static bool IsClickName(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            if (_clickNames.Contains(n)) return true;     // exact match from the gun's own kit
            string l = n.ToLowerInvariant();
            return l.Contains("click") || l.Contains("dryfire") || l.Contains("dry_fire") || l.Contains("empty");
        }

        /// <summary>
        /// Stops every playing AudioSource in the scene whose clip looks like a click, every source
        /// under the held gun's transform whatever its clip, and any clip matching
        /// ExtraClickClipNames.
        /// </summary>
        static void SweepClicks() {
            try {
                Transform gun = (_gun as Component) != null ? ((Component)_gun).transform : null;
                // ExtraClickClipNames is lowercased once here; each comma-separated part is then
                // trimmed and matched as a substring.
                string extra = (PExtraClick.Value ?? "").ToLowerInvariant();
                foreach (var x in Bridge.InstancesAll(typeof(AudioSource))) {
                    var a = x as AudioSource; if (a == null || !a.isPlaying) continue;
                    var clip = a.clip; if (clip == null) continue;
                    string cn = clip.name;
                    bool onGun = gun != null && a.transform.IsChildOf(gun);
                    // Logs at most 30 distinct clip/object pairs, which gives the names a user can
                    // put in ExtraClickClipNames.
                    if (_seenPlaying.Count < 30 && _seenPlaying.Add(cn + "|" + a.gameObject.name))
                        Log("Playing during shot: clip '" + cn + "' on '" + a.gameObject.name + "'" + (onGun ? " (on the gun)" : ""));
                    bool isClick = IsClickName(cn) || onGun;
                    if (!isClick && extra.Length > 0)
                        foreach (var part in extra.Split(',')) { string p = part.Trim(); if (p.Length > 0 && cn.ToLowerInvariant().Contains(p)) isClick = true; }
                    if (isClick) { a.Stop(); if (!_stopLogged) { _stopLogged = true; Log("Stopped the joke gun's click (" + cn + ")."); } }
                }
            } catch { }   // never let the joke-gun path throw between patched methods
        }

        public override void OnLateUpdate() {
            // re-apply over the first frames: late equip sequences can start the click slightly after OnEquipmentUsed
            if (Time.time < _sweepUntil) SweepClicks();
            // Camera shake and recoil are applied here, after the game's own Update work, and
            // undone at the start of the next call.
            UpdateShake();
        }

        // FFShotgun.OnEquipmentUsed
        static void UsedPostfix(object __instance) {
            // Postfix on OnEquipmentUsed and echo_TryShoot. It runs the mod's own firing and then,
            // if this press fired, the safety is on or shells remain, sweeps the click again.
            if (I == null) return;
            I.TryFire(__instance);
            // Second silence pass right after the base class's own PlayOneShot, in case the
            // click starts later in the equip sequence than our OnEquipmentUsed prefix.
            if (PSuppressClick.Value && (_justFired || G.Safe || G.Ammo > 0)) { _justFired = false; StartSweep(__instance); }
        }

        // FFShotgun.local_OnEquip
        static void EquipPostfix(object __instance) {
            // Equipping makes this gun current and fills its ammo on first use, with the same rule
            // TryFire and RefreshGun use.
            _gun = __instance;
            if (G.Ammo < 0) G.Ammo = PNeedShells.Value ? 0 : Math.Max(1, Mag);
        }

        // ---------------- remote (other players') shots ----------------
        // obr_TryShoot is the networked trigger message; it exists on every machine and the
        // game does nothing with it. State goes in via __state, never static fields, so
        // patches cannot clobber each other.

        static bool RemotePrefix(object __instance, MethodBase __originalMethod, out bool __state) {
            // __state tells the postfix whether this call muted the click. RemoteShot runs first,
            // and any error is only logged so the original still runs.
            __state = false;
            try {
                if (I != null) I.RemoteShot(__instance, __originalMethod != null ? __originalMethod.Name : "?");
                var ow = Bridge.Get(__instance, "ffPlayer") ?? Bridge.Get(__instance, "Actor");
                // mine needs a known owner that IsOwner accepts; a gun with no known owner counts
                // as someone else's.
                bool mine = ow != null && Bridge.IsOwner(ow);
                // mute the click: always for other players' shots, for ours only while the mute window runs
                if (PSuppressClick.Value && (mine ? Time.time < _muteUntil : true)) {
                    SetClickVolume(__instance, true);
                    __state = true;
                    StartSweep(__instance);
                }
            } catch (Exception e) { Log("RemoteShot: " + e.Message); }
            return true;   // shot sync must still be able to reach the host - never block it
        }
        /// <summary>
        /// Restores the click volume only if this call muted it and the local mute window from
        /// UsePrefix has ended; otherwise the click stays muted.
        /// </summary>
        static void RemotePostfix(object __instance, bool __state) {
            if (!__state) return;
            if (Time.time < _muteUntil) return;
            SetClickVolume(__instance, false);
        }

        /// <summary>
        /// The gun's ffPlayer, or its Actor when ffPlayer is null.
        /// </summary>
        object OwnerOf(object gun) { return Bridge.Get(gun, "ffPlayer") ?? Bridge.Get(gun, "Actor"); }

        /// <summary>
        /// Decides and performs a local shot. A press is ignored while the menu is open or when the
        /// gun belongs to someone else; for a gun with no owner, IsEquipped must be true and the
        /// local FFPlayer stands as the shooter. The cooldown, reload, safety and ammo checks then
        /// run in that order, and only a press that passes all of them sets the next shot time,
        /// spends a shell, fires and announces the shot.
        /// </summary>
        void TryFire(object gun) {
            try {
                var ffp = OwnerOf(gun);
                // no shooting while the F3 menu is open
                if (_menuOpen) return;
                if (ffp != null && !Bridge.IsOwner(ffp)) return;      // someone else's shotgun
                // No owner found: IsEquipped decides, and a missing or false value stops the shot.
                if (ffp == null) {
                    var eq = Bridge.Get(gun, "IsEquipped");
                    if (!(eq is bool) || !(bool)eq) return;
                    ffp = Bridge.LocalOf(Bridge.FindTypeByName("FFPlayer"));
                }
                _gun = gun;

                if (G.Ammo < 0) G.Ammo = PNeedShells.Value ? 0 : Math.Max(1, Mag);
                float now = Time.time;
                if (now < G.NextShot || G.Reloading) return;      // FFShotgun would ignore this click anyway
                if (G.Safe) return;                               // safety on
                if (!PInfinite.Value && G.Ammo <= 0) return;

                // Example: FireDelaySeconds 0.85 at time 10 gives NextShot 10.85. The 0.05 s floor
                // keeps a setting of 0 from firing every frame, and the no-cooldown switch writes
                // 0 so the next press always passes this check.
                G.NextShot = _cNoCd ? 0f : now + Mathf.Max(0.05f, PFireDelay.Value);
                // Infinite ammo leaves the shell count untouched.
                if (!PInfinite.Value) G.Ammo--;
                // Lets EchoPrefix swallow presses that arrive just after this shot.
                _lastLocalShot = Time.time;

                Fire(ffp);

                // Tell the other players (so their screens show it). THIS is what makes it multiplayer:
                // svr_TryShoot is the game's own RPC; every machine that receives it calls obr_TryShoot,
                // and the RemotePrefix hook above plays the gunfire there with the right 3D position.
                try {
                    // The result says whether the RPC call went through; on failure the reason is
                    // read from Bridge.LastErr. Only the first six announcements are logged.
                    bool sent = Bridge.CallBest(gun, "svr_TryShoot");
                    if (_sendLogs++ < 6) Log("Shot announced to other players: " + sent + (sent ? "" : " (" + Bridge.LastErr + ")"));
                } catch (Exception e) { if (_sendLogs++ < 6) Log("Announce failed: " + e.Message); }
            } catch (Exception e) { Log("TryFire: " + e); }
        }

        // ================= shooting =================
        
        void Fire(object ffPlayer) {
            // Fires one volley from the main camera: sound, flash, beads, shake and recoil first,
            // then the pellets. Each pellet takes its own random direction within SpreadWide of
            // the view direction.
            var cam = Camera.main; if (cam == null) return;
            var camT = cam.transform;
            Vector3 camPos = camT.position;
            // Muzzle point: 0.9 m ahead of the camera, 0.18 m to the right and 0.12 m down.
            // Effects start here, while pellets are cast from the camera position itself.
            Vector3 muzzle = camPos + camT.forward * 0.9f + camT.right * 0.18f - camT.up * 0.12f;

            FindAssets();
            _justFired = true;
            PlaySound(_kitFire, _clipFire, muzzle);
            MuzzleFlash(muzzle, camT.forward);
            Beads(muzzle + camT.forward * 0.8f, camT.forward);
            StartShake();
            StartRecoil();

            // The shooter's own transform, so pellet casts skip the shooter's colliders.
            Transform selfT = (ffPlayer as Component) != null ? ((Component)ffPlayer).transform : null;

            // victims hit this volley
            var aiThisShot = new HashSet<int>();
            // pellets per target this volley (for the point blank OHK)
            var closeHits = new Dictionary<int, int>();
            // aiThisShot makes stuns and player hits count once per volley. closeHits counts
            // pellets per target for the point-blank kill, and killed stops one target from being
            // executed twice in the same volley.
            var killed = new HashSet<int>();

            // At least one pellet is fired even if PelletCount is 0 or negative.
            int pellets = Math.Max(1, PPellets.Value);
            for (int i = 0; i < pellets; i++) {
                // A random offset inside a sphere of radius SpreadWide is added to the unit
                // forward vector before normalising. With 0.13 a pellet can tilt by up to
                // asin(0.13), about 7.5 degrees, and most land closer to the centre.
                Vector3 dir = (camT.forward + UnityEngine.Random.insideUnitSphere * PSpread.Value).normalized;
                Pellet(camPos, dir, muzzle, selfT, ffPlayer, aiThisShot, closeHits, killed, i);
            }
        }

        /// <summary>
        /// Casts one pellet from the camera. A miss draws a tracer out to the range, capped at 60
        /// m; a hit draws it to the hit point, adds impact effects and sound on even-numbered
        /// pellets, and hands the collider to ApplyHit.
        /// </summary>
        void Pellet(Vector3 origin, Vector3 dir, Vector3 muzzle, Transform selfT, object ffPlayer, HashSet<int> aiThisShot, Dictionary<int, int> closeHits, HashSet<int> killed, int index) {
            // Range has a floor of 5 m.
            float range = Mathf.Max(5f, PRange.Value);
            if (!CastPellet(origin, dir, range, selfT, out RaycastHit h)) {
                Bullet(muzzle, origin + dir * Mathf.Min(range, 60f), false);
                return;
            }
            Bullet(muzzle, h.point, true);
            if (index % 2 == 0) { ImpactFx(h.point + h.normal * 0.05f, h.normal); PlaySound(_kitImpact, null, h.point); }
            ApplyHit(h.collider, ffPlayer, aiThisShot, closeHits, killed, h.distance, h.point, h.normal, dir, index);
        }
        // flesh answers are cached - we meet the same few colliders on every shot
        static bool FleshCached(Collider col) {
            int id = col.GetInstanceID();
            if (_fleshCache.TryGetValue(id, out bool f)) return f;
            // Past 3000 entries the whole cache is dropped rather than trimmed, and it then fills
            // again from the colliders being hit.
            if (_fleshCache.Count > 3000) _fleshCache.Clear();
            f = IsFlesh(col); _fleshCache[id] = f; return f;
        }

        // first thing in the way - walls, floors, props, bodies
        // pellet radius: small targets - monsters, other players - are narrow, so a thin
        // sphere cast is added that only counts flesh hits.
        bool CastPellet(Vector3 origin, Vector3 dir, float range, Transform selfT, out RaycastHit bh) {
            // Returns the nearest hit of two passes. best holds the closest distance so far, and
            // both loops skip anything not nearer than it. Hits within 0.02 m of the origin and
            // colliders under the shooter are ignored.
            bh = default; float best = float.MaxValue; bool got = false;
            // 1) a straight ray - solid colliders, flesh hitboxes and closed doors stop it
            var hits = Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Collide);
            for (int k = 0; k < hits.Length; k++) {
                var hh = hits[k]; var col = hh.collider;
                if (col == null || hh.distance <= 0.02f || hh.distance >= best) continue;
                if (selfT != null && col.transform.IsChildOf(selfT)) continue;
                // walls / floors / props, or flesh that has colliders
                if (!(col.isTrigger || col.gameObject.layer == 2) || FleshCached(col) || (col.isTrigger && ClosedDoor(col))) { best = hh.distance; bh = hh; got = true; }
            }
            // 2) a thin sphere - confirms flesh hits and catches things the ray missed
            float rad = PPelletRadius.Value;
            // A radius of 0.001 m or less turns the sphere pass off. The sphere pass only accepts
            // flesh, so a thick pellet cannot catch on walls that the thin ray missed.
            if (rad > 0.001f) {
                var hs = Physics.SphereCastAll(origin, rad, dir, range, ~0, QueryTriggerInteraction.Collide);
                for (int k = 0; k < hs.Length; k++) {
                    var hh = hs[k]; var col = hh.collider;
                    if (col == null || hh.distance <= 0.02f || hh.distance >= best) continue;
                    if (selfT != null && col.transform.IsChildOf(selfT)) continue;
                    if (FleshCached(col)) { best = hh.distance; bh = hh; got = true; }
                }
            }
            // Logs the first eight flesh hits that landed on a trigger or layer-2 collider.
            if (got && _hitboxLogs < 8 && bh.collider != null) {
                // a flesh hit on a trigger / ignore-raycast hitbox
                if (bh.collider.isTrigger || bh.collider.gameObject.layer == 2) {
                    if (FleshCached(bh.collider)) { _hitboxLogs++; Log("Pellet hit a hitbox the old version ignored: '" + bh.collider.gameObject.name + "' (trigger=" + bh.collider.isTrigger + ", layer " + bh.collider.gameObject.layer + ")"); }
                }
            }
            return got;
        }

        // Is this collider part of a FairyDoor that is currently shut (not open, not opening)?
        static bool ClosedDoor(Collider col) {
            // True only when a FairyDoor found from the collider reports Open as false and Opening
            // as not true. A missing door type or component, or an Open that is not a bool, means
            // no closed door.
            try {
                var tDoor = Bridge.FindTypeByName("FairyDoor");
                if (tDoor == null) return false;
                object d = Bridge.Comp(col, tDoor, false);
                if (d == null) return false;
                object open = Bridge.Get(d, "Open"), opening = Bridge.Get(d, "Opening");
                return open is bool && !(bool)open && !(opening is bool && (bool)opening);
            } catch { return false; }
        }

        // What the pellet touched.
        //   Other players go through HitPlayer. Everything else with a condition takes
        //   damage with a close-range bonus (and the headshot multiplier on head links);
        //   enough pellets on one target inside CloseKillRange kill it, once per volley.
        void ApplyHit(Collider col, object ffPlayer, HashSet<int> aiThisShot, Dictionary<int, int> closeHits, HashSet<int> killed, float dist, Vector3 hitPos, Vector3 hitNormal, Vector3 dir, int index) {
            var tCLink = Bridge.FindTypeByName("FairyConditionLink"); var tCond = Bridge.FindTypeByName("FairyCondition");
            var tAi = Bridge.FindTypeByName("FFAICore") ?? Bridge.FindTypeByName("FairyAICore");
            var tPlayer = Bridge.FindTypeByName("FFPlayer"); var tFairyObj = Bridge.FindTypeByName("FairyObject");

            // The condition is searched for in order: the FairyConditionLink's LinkedToCondition,
            // a FairyCondition component, then FairyObject.Condition. The link's head flag selects
            // the headshot multiplier.
            object link = Bridge.Comp(col, tCLink, false);
            object cond = link != null ? Bridge.Get(link, "LinkedToCondition") : null;
            bool head = false;
            if (link != null) { object hv = Bridge.Get(link, "head"); head = hv is bool && (bool)hv; }
            if (cond == null) cond = Bridge.Comp(col, tCond, false);
            object fairy = Bridge.Comp(col, tFairyObj, false);
            if (cond == null && fairy != null) cond = Bridge.Get(fairy, "Condition");

            object peer = Bridge.Comp(col, tPlayer, false);
            object ai = Bridge.Comp(col, tAi, false);

            // blood from a struck body (every third pellet)
            if ((index % 3 == 0) && (ai != null || peer != null || link != null))
                BloodFx(hitPos, -dir, hitNormal);

            // another player's body (only when hurting players is switched on)
            if (peer != null) {
                // With the hurt switch off, a player's body still absorbs the pellet: the return
                // skips damage, stun and the close-range kill for it.
                if (_cHurt) HitPlayer(peer, cond, aiThisShot, ffPlayer);
                return;
            }

            // enemies (and whatever else has a condition)
            float t = Mathf.Clamp01(dist / Mathf.Max(1f, PFalloff.Value));
            float mult = Mathf.Lerp(Mathf.Max(1f, PCloseMult.Value), 1f, t);
            // The headshot factor multiplies on top: a 14-damage pellet at point blank on a head
            // link with 1.5 deals 14 × 1.5 × 5 = 105.
            if (cond != null) DealDamage(cond, PDamage.Value * (head ? PHead.Value : 1f) * mult, ffPlayer);
            // HitMonster runs for every monster pellet, and inside it the stun is applied once per
            // volley.
            if (ai != null) HitMonster(ai, aiThisShot);

            // point blank: enough pellets on one body = dead (once per volley)
            if (cond != null && dist <= PCloseRange.Value && PCloseKillPellets.Value > 0) {
                var obj = (ai ?? cond) as UnityEngine.Object;
                int key = obj != null ? obj.GetInstanceID() : 0;
                if (key != 0 && !killed.Contains(key)) {
                    closeHits.TryGetValue(key, out int hits); hits++; closeHits[key] = hits;
                    if (hits >= PCloseKillPellets.Value) { killed.Add(key); Execute(cond, ai); }
                }
            }
        }
        // Another player's body, counted once per volley: the first hit makes them bleed,
        // the second downs them, the third kills. After a 90 s gap the count starts over.
        void HitPlayer(object victim, object cond, HashSet<int> volley, object attacker) {
            try {
                var uo = victim as UnityEngine.Object; int id = uo != null ? uo.GetInstanceID() : 0;
                if (id == 0) return;
                // The player id goes into the same per-volley set HitMonster uses, stored negated.
                if (!volley.Add(-id)) return;                     // spread pellets all hit once
                if (!_playerHits.TryGetValue(id, out var st)) _playerHits[id] = st = new PlayerHits();
                if (Time.time - st.T > 90f) st.N = 0;            // long gap: fresh encounter
                st.T = Time.time; st.N++;

                // The condition comes from the hit collider when known, else from the victim's
                // Condition, else from a FairyCondition found through the victim.
                object c = cond ?? Bridge.Get(victim, "Condition") ?? Bridge.Comp(victim, Bridge.FindTypeByName("FairyCondition"), true);
                object[] t = { victim, c };
                if (st.N == 1) {                                  // hit 1: bleeding
                    // Bleeding is looked up by name: any method containing 'bleed' whose name has
                    // none of the stop, heal or cure words and does not start like a getter,
                    // setter, event, RPC or query. If none can be called, 12 damage is dealt
                    // instead.
                    if (!InvokeByWords(t, "Bleeding", new[] { "bleed" }, new[]{ "stop", "remove", "heal", "cure", "clear", "cancel", "reduce", "end" }
                            , new[]{ "get_", "set_", "On", "Rpc", "can", "Can", "is", "Is", "has", "Has" })) {
                        Log("Shot player #1: no bleeding method found - small damage instead.");
                        if (c != null) DealDamage(c, 12f, attacker);
                    }
                } else if (st.N == 2) {                           // hit 2: downed
                    if (!InvokeByWords(t, "Downed", new[] { "downed", "incapacit", "knockdown", "setdown" }
                            , new[]{ "stop", "revive", "undown", "load", "count", "up", "cure", "heal" }
                            , new[]{ "get_", "set_", "On", "Rpc", "can", "Can", "is", "Is", "has", "Has" })) {
                        Log("Shot player #2: no downed method found - heavy damage instead.");
                        object hp = c != null ? Bridge.Get(c, "hp") : null;
                        // Falls back to 90% of current hp, or 90 when hp is not a float.
                        if (c != null) DealDamage(c, (hp is float ? (float)hp : 100f) * 0.9f, attacker);
                    }
                } else {                                          // hit 3+: kill
                    // Resets the count, so a fourth hit starts again at bleeding.
                    st.N = 0; Log("Shot player #3: killing.");
                    if (c != null) Execute(c, null);
                }
            } catch (Exception e) { Log("HitPlayer: " + e.Message); }
        }
        // Pick methods on the targets whose names carry the wanted words (and none of the
        // unwanted ones), taking no argument or one float/bool/int, and call the best one:
        // on the host server-side names first, on clients echo/svr names first.
        static bool InvokeByWords(object[] targets, string label, string[] must, string[] not, string[] notStart) {
            try {
                bool host = Bridge.IsHost();
                var cand = new List<KeyValuePair<object, MethodInfo>>();
                foreach (var o in targets) {
                    if (o == null) continue;
                    foreach (var m in o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                        string n = m.Name, l = n.ToLowerInvariant();
                        if (!must.Any(x => l.Contains(x))) continue;
                        if (not.Any(x => l.Contains(x))) continue;
                        if (notStart.Any(x => n.StartsWith(x))) continue;
                        var ps = m.GetParameters();
                        if (ps.Length > 1) continue;
                        if (ps.Length == 0 || ps[0].ParameterType == typeof(float) || ps[0].ParameterType == typeof(bool) || ps[0].ParameterType == typeof(int))
                            cand.Add(new KeyValuePair<object, MethodInfo>(o, m));
                    }
                }
                // Lower ranks run first. On the host: sv_ and svr_ 0, other names 1, echo_ 2, obr_
                // 3. On a client: echo_ and svr_ 0, other names 1, sv_ 2, obr_ 3. OrderBy is
                // stable, so equal ranks keep reflection order.
                Func<string, int> rank = n => (host
                    ? (n.StartsWith("sv_") || n.StartsWith("svr_") ? 0 : n.StartsWith("echo_") ? 2 : n.StartsWith("obr_") ? 3 : 1)
                    : (n.StartsWith("echo_") || n.StartsWith("svr_") ? 0 : n.StartsWith("sv_") ? 2 : n.StartsWith("obr_") ? 3 : 1));
                foreach (var kv in cand.OrderBy(c => rank(c.Value.Name))) {
                    try {
                        var ps = kv.Value.GetParameters(); object[] args = null;
                        // A single parameter gets 60 for a float, true for a bool and 1 for an
                        // int.
                        if (ps.Length == 1) args = new object[] { ps[0].ParameterType == typeof(float) ? (object)60f : ps[0].ParameterType == typeof(bool) ? (object)true : 1 };
                        // The first candidate that invokes without throwing wins. A throwing
                        // candidate is logged and the next one is tried.
                        kv.Value.Invoke(kv.Key, args);
                        Log(label + ": called " + kv.Key.GetType().Name + "." + kv.Value.Name);
                        return true;
                    } catch (Exception e) { Log(label + ": " + kv.Value.Name + " failed: " + e.Message); }
                }
                Log(label + ": candidates tried: " + cand.Count);
            } catch (Exception e) { Log("InvokeByWords: " + e.Message); }
            return false;
        }

        // Kill a target: on the host through Die / Kill; otherwise by subtracting more than
        // its health and, on clients, asking the server to kill it.
        void Execute(object cond, object ai) {
            bool done = false;
            if (Bridge.IsHost()) {
                // On the host the AI's Die is tried first, then the condition's Kill, then its
                // Die; the first success skips the hp route.
                if (ai != null) done = Bridge.CallBest(ai, "Die");
                if (!done) done = Bridge.CallBest(cond, "Kill");
                if (!done) done = Bridge.CallBest(cond, "Die");
            }
            // Clients and non-AI victims: subtract more than the current hp.
            if (!done) {
                object hv = Bridge.Get(cond, "hp");
                // Subtracts current hp plus 1000, or 2000 when hp cannot be read as a float. For
                // example 80 hp becomes a subtraction of 1080.
                float hp = (hv is float ? (float)hv : 1000f) + 1000f;
                done = Bridge.CallBest(cond, "echo_SubtractHp", hp);
                // Clients also fire every die, kill, death and damage RPC name on both the AI and
                // the condition. done is then forced true, so the failure log below does not run
                // on a client.
                if (!Bridge.IsHost()) {
                    var went = new StringBuilder();
                    foreach (var o in new object[] { ai, cond }) if (o != null) {
                        foreach (string n in new[] { "echo_Die", "svr_Die", "echo_Kill", "svr_Kill", "echo_Death", "svr_Death", "echo_SetDead", "svr_SetDead" })
                            if (Bridge.CallBest(o, n)) went.Append(o.GetType().Name + "." + n + " ");
                        foreach (string n in new[] { "svr_SubtractHp", "svr_Damage", "echo_Damage" })
                            if (Bridge.CallBest(o, n, hp)) went.Append(o.GetType().Name + "." + n + " ");
                    }
                    if (_killLogs++ < 6) Log("Client kill requests sent: " + (went.Length > 0 ? went.ToString() : "(none accepted) echo_SubtractHp=" + done));
                    done = true;
                }
            }
            if (!done && !_loggedDamageFail) { _loggedDamageFail = true; Log("Kill failed: " + Bridge.LastErr); }
        }

        // Damage a condition: the host's Damage(amount, attacker), else echo_SubtractHp.
        void DealDamage(object cond, float dmg, object attacker) {
            bool done = false;
            // The attacker goes only to the host's Damage call; the echo_SubtractHp fallback takes
            // just the amount.
            if (Bridge.IsHost()) done = Bridge.CallBest(cond, "Damage", dmg, attacker);
            if (!done) done = Bridge.CallBest(cond, "echo_SubtractHp", dmg);
            if (!done && !_loggedDamageFail) { _loggedDamageFail = true; Log("Damage failed: " + Bridge.LastErr); }
        }

        // Stun a monster once per volley; host only: kill it after KillMonsterAfterHits hits.
        void HitMonster(object ai, HashSet<int> aiThisShot) {
            var uo = ai as UnityEngine.Object;
            int id = uo != null ? uo.GetInstanceID() : 0;

            // An id of 0 stuns on every pellet because there is nothing to deduplicate by. The
            // stun tries the host or client method first and the other one if that call fails.
            if (id == 0 || aiThisShot.Add(id)) {
                if (PStun.Value > 0 && !(Bridge.IsHost()
                        ? Bridge.CallBest(ai, "sv_Stun", PStun.Value)
                        : Bridge.CallBest(ai, "echo_stun", PStun.Value)))
                    Bridge.CallBest(ai, Bridge.IsHost() ? "echo_stun" : "sv_Stun", PStun.Value);
            }
            // Hit counts are kept only on the host and removed after the kill. For example, with
            // 10, the tenth pellet across any number of volleys calls Die.
            if (PKillAfter.Value > 0 && Bridge.IsHost() && id != 0) {
                _aiHits.TryGetValue(id, out int n); n++; _aiHits[id] = n;
                if (n >= PKillAfter.Value) { Bridge.CallBest(ai, "Die"); _aiHits.Remove(id); }
            }
        }

        // The closest player that is not ours
        static Transform NearestRemotePlayer(Vector3 from) {
            // Used when a remote gun has no known owner. It compares squared distances and skips
            // every player IsOwner accepts.
            try {
                Transform best = null; float bestD = float.MaxValue;
                foreach (var p in Bridge.Instances(Bridge.FindTypeByName("FFPlayer"))) {
                    var c = p as Component; if (c == null || Bridge.IsOwner(p)) continue;
                    float d = (c.transform.position - from).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = c.transform; }
                }
                return best;
            } catch { return null; }
        }

        // Someone else's gunfire: pulled to within 7 m of the listener and played
        // RemoteSoundBoost times over so it is clearly heard.
        void PlayRemote(object kit, AudioClip fallback, Vector3 pos) {
            try {
                AudioClip clip = null;
                if (kit != null && Bridge.CallBest(kit, "GetRandomSound")) clip = Bridge.LastRet as AudioClip;
                if (clip == null) clip = fallback;
                if (clip == null) return;
                var cam = Camera.main;
                if (cam != null) {
                    Vector3 ear = cam.transform.position;
                    Vector3 off = pos - ear;
                    // Example: a shot 20 m away is moved to 7 m along the same line from the
                    // camera, keeping its direction but not its distance.
                    if (off.magnitude > 7f) pos = ear + off.normalized * 7f;
                }
                int times = Mathf.Clamp(PRemoteBoost.Value, 1, 6);
                // Each play is a separate one-shot at volume 1 at the same point; the kit's volume
                // and the Volume setting are not applied here.
                for (int i = 0; i < times; i++) AudioSource.PlayClipAtPoint(clip, pos, 1f);
            } catch (Exception e) { Log("PlayRemote: " + e.Message); }
        }

        // Host only: a shot that came from a client. Monsters in a narrow cone in front of
        // the shooter, within CloseKillRange and not behind a wall, are killed here.
        void HostFinishClientShot(Vector3 origin, Vector3 fwd, Transform shooter) {
            try {
                if (PCloseKillPellets.Value <= 0) return;
                var tAi = Bridge.FindTypeByName("FFAICore") ?? Bridge.FindTypeByName("FairyAICore");
                if (tAi == null) return;
                var tObj = Bridge.FindTypeByName("FairyObject");
                var tCond = Bridge.FindTypeByName("FairyCondition");
                float maxD = Mathf.Max(2f, PCloseRange.Value);
                foreach (var a in Bridge.Instances(tAi)) {
                    var c = a as Component; if (c == null || !c.gameObject.activeInHierarchy) continue;
                    // Aims at a point 1 m above the monster's pivot.
                    Vector3 to = (c.transform.position + Vector3.up * 1.0f) - origin;
                    float d = to.magnitude;
                    // Cone test: within max(2, CloseKillRange), no closer than 0.2 m, and within
                    // 11 degrees of the shooter's facing.
                    if (d > maxD || d < 0.2f || Vector3.Angle(fwd, to) > 11f) continue;
                    // something between us (wall / door) - leave it to the client's own hit
                    if (Physics.Raycast(origin, to.normalized, out RaycastHit rh, d, ~4, QueryTriggerInteraction.Ignore)) {
                        var rc = rh.collider;
                        if (rc != null && rc.transform.root != c.transform.root && (shooter == null || !rc.transform.IsChildOf(shooter))) continue;
                    }
                    object cond = null;
                    var fObj = Bridge.Comp(c, tObj, false);
                    if (fObj != null) cond = Bridge.Get(fObj, "Condition");
                    if (cond == null) cond = Bridge.Comp(c, tCond, true);
                    if (_hostKillLogs++ < 8) Log("Host finishing the client's shot: killing '" + c.gameObject.name + "' at " + d.ToString("0.0") + " m.");
                    Execute(cond, a);
                }
            } catch (Exception e) { Log("HostFinishClientShot: " + e.Message); }
        }

        // The visual half of someone else's shot: tracers, impacts and blood from the same
        // pellet cast the hits use.
        void VisualPellets(Vector3 origin, Vector3 fwd, Vector3 muzzle, Transform shooter) {
            try {
                float range = Mathf.Max(5f, PRange.Value);
                int pellets = Math.Max(1, PPellets.Value);
                for (int i = 0; i < pellets; i++) {
                    // Directions are drawn afresh here, so the pattern shown on this machine is
                    // not the one the shooter's machine cast.
                    Vector3 dir = (fwd + UnityEngine.Random.insideUnitSphere * PSpread.Value).normalized;
                    if (!CastPellet(origin, dir, range, shooter, out RaycastHit h)) {
                        Bullet(muzzle, origin + dir * Mathf.Min(range, 60f), false); continue;
                    }
                    Bullet(muzzle, h.point, true);
                    if (i % 2 == 0) { ImpactFx(h.point + h.normal * 0.05f, h.normal); PlaySound(_kitImpact, null, h.point); }
                    // Blood is drawn only for flesh colliders, and only on every third pellet.
                    if ((i % 3 == 0) && FleshCached(h.collider)) BloodFx(h.point, -dir, h.normal);
                }
            } catch (Exception e) { if (!_fxLogged) { _fxLogged = true; Log("VisualPellets: " + e.Message); } }
        }

        /// <summary>
        /// Flesh means a FairyConditionLink, an AI core or an FFPlayer can be found from the
        /// collider; any error counts as not flesh.
        /// </summary>
        static bool IsFlesh(Collider col) {
            try {
                if (col == null) return false;
                var tLink = Bridge.FindTypeByName("FairyConditionLink");
                var tAi = Bridge.FindTypeByName("FFAICore") ?? Bridge.FindTypeByName("FairyAICore");
                var tPlayer = Bridge.FindTypeByName("FFPlayer");
                if (Bridge.Comp(col, tLink, false) != null) return true;
                if (Bridge.Comp(col, tAi, false) != null) return true;
                if (Bridge.Comp(col, tPlayer, false) != null) return true;
            } catch { }
            return false;
        }

        // ---------------- stop the dead ones ----------------
        // Game bug fix: dead monsters can keep playing audio. A while after death their
        // audio sources are stopped and disabled; they come back on if the monster lives again.

        static bool IsDeadActor(object ai) {
            try {
                // flags on the actor first, then on its condition
                foreach (string n in new[] { "IsDead", "Dead", "isDead" }) { var v = Bridge.Get(ai, n); if (v is bool && (bool)v) return true; }
                foreach (string n in new[] { "IsAlive", "Alive" }) { var v = Bridge.Get(ai, n); if (v is bool && !(bool)v) return true; }
                object cond = Bridge.Get(ai, "Condition");
                if (cond == null) { object fobj = Bridge.Comp(ai as Component, Bridge.FindTypeByName("FairyObject"), false); if (fobj != null) cond = Bridge.Get(fobj, "Condition"); }
                if (cond == null) cond = Bridge.Comp(ai as Component, Bridge.FindTypeByName("FairyCondition"), true);
                if (cond == null) return false;
                foreach (string n in new[] { "IsDead", "Dead", "isDead" }) { var v = Bridge.Get(cond, n); if (v is bool && (bool)v) return true; }
                foreach (string n in new[] { "IsAlive", "Alive" }) { var v = Bridge.Get(cond, n); if (v is bool && !(bool)v) return true; }
                // Last resort: hp, Hp or health at 0 or below. A monster with no readable flag or
                // health counts as alive.
                object hp = Bridge.Get(cond, "hp") ?? Bridge.Get(cond, "Hp") ?? Bridge.Get(cond, "health");
                if (hp is float) return (float)hp <= 0f;
                if (hp is int) return (int)hp <= 0;
            } catch { }
            return false;
        }
        static void SilenceDead() {
            if (PSilenceDead == null || !PSilenceDead.Value) return;
            try {
                float now = Time.realtimeSinceStartup;
                // The AI list is rebuilt every 4 s of real time, while the per-monster check below
                // runs at most every 0.4 s.
                if (now >= _aiScan) {
                    _aiScan = now + 4f;
                    var t = Bridge.FindTypeByName("FFAICore") ?? Bridge.FindTypeByName("FairyAICore");
                    _aiCache.Clear();
                    if (t != null) _aiCache.AddRange(Bridge.Instances(t));
                }
                if (_aiCache.Count == 0 || now < _deadScan) return;
                _deadScan = now + 0.4f;                 // the state is checked every 0.4 s at most
                for (int k = _aiCache.Count - 1; k >= 0; k--) {
                    var x = _aiCache[k] as Component;
                    if (x == null || x.gameObject == null) { _aiCache.RemoveAt(k); continue; }
                    int id = x.gameObject.GetInstanceID();
                    // Alive again: the death time is forgotten and, if the monster was silenced,
                    // all its audio sources are turned back on.
                    if (!IsDeadActor(_aiCache[k])) { _deadAt.Remove(id);
                        if (_hushed.Remove(id)) foreach (var a in x.GetComponentsInChildren<AudioSource>(true)) a.enabled = true;
                        continue; }
                    // The first dead sighting only records the time; silencing waits until 1.5 s
                    // later.
                    if (!_deadAt.TryGetValue(id, out float since)) { _deadAt[id] = now; continue; }
                    if (now - since < 1.5f) continue;   // on screen a moment first - don't yank a fresh death
                    var was = new List<string>();
                    foreach (var a in x.GetComponentsInChildren<AudioSource>(true)) {
                        if (a == null) continue;
                        if (a.isPlaying) { if (was.Count < 4 && a.clip != null) was.Add(a.clip.name); a.Stop(); }
                        // Sources are disabled as well as stopped, so a later Play on them makes
                        // no sound while they stay disabled.
                        if (a.enabled) a.enabled = false;
                    }
                    if (_hushed.Add(id)) if (_hushLogs++ < 10) Log("Shut up the dead '" + x.gameObject.name + "'" + (was.Count > 0 ? " (was still playing: " + string.Join(", ", was) + ")" : "") + ".");
                }
            } catch (Exception e) { if (_hushLogs++ < 3) Log("SilenceDead: " + e.Message); }
        }

        // A remote player fired: obr_TryShoot ran on this machine.
        // Only sound + visuals here; the host also finishes close-range kills.
        void RemoteShot(object gun, string via) {
            try {
                var uo = gun as Component; if (uo == null) return;
                int id = uo.gameObject.GetInstanceID();
                float now = Time.time;
                // Repeats within 0.3 s on the same gun are dropped. The stamp is written only
                // after the ownership check, so our own shots never set it.
                if (_remoteLast.TryGetValue(id, out float last) && now - last < 0.3f) return;
                object ff = OwnerOf(gun);
                // Without a known player, ownership is asked of the gun itself.
                bool mine = ff != null ? Bridge.IsOwner(ff) : Bridge.IsOwner(gun);
                if (_remoteLogs < 12) { _remoteLogs++; Log("shot seen via " + via + ": mine=" + mine + " playerKnown=" + (ff != null) + " gun='" + uo.gameObject.name + "'"); }
                if (mine) return;                               // our own shot is made in TryFire
                _remoteLast[id] = now;

                // Owner transform: the gun's player when known, otherwise the nearest player that
                // is not ours.
                Transform owner = (ff as Component) != null ? ((Component)ff).transform : NearestRemotePlayer(uo.transform.position);
                // aim from the shooter: use their facing when the gun points elsewhere,
                // and their chest height when the gun lies more than 3 m away from them
                Vector3 fwd = uo.transform.forward, from = uo.transform.position;
                if (owner != null) {
                    // Uses the owner's facing flattened onto the ground. Example: a gun forward 90
                    // degrees off the owner's facing gives a dot of 0, which is below 0.3, so the
                    // owner's facing replaces it.
                    Vector3 o2 = owner.forward; o2.y = 0;
                    if (o2.sqrMagnitude > 0.01f) {
                        o2.Normalize();
                        if (Vector3.Dot(fwd, o2) < 0.3f) fwd = o2;
                        // When the gun is more than 3 m (9 = 3 squared) from its owner, the shot
                        // starts at the owner's chest height instead.
                        if ((from - owner.position).sqrMagnitude > 9f) from = owner.position + Vector3.up * 1.5f;
                    }
                }
                Vector3 muzzle = from + fwd * 0.6f;
                FindAssets();
                PlayRemote(_kitFire, _clipFire, muzzle);
                MuzzleFlash(muzzle, fwd);
                Beads(muzzle + fwd * 0.8f, fwd);
                VisualPellets(from, fwd, muzzle, owner);
                // Only the host finishes kills, aiming from the owner's chest when the owner is
                // known.
                if (Bridge.IsHost()) HostFinishClientShot(owner != null ? owner.position + Vector3.up * 1.5f : from, fwd, owner);
            } catch (Exception e) { Log("RemoteShot: " + e.Message); }
        }
        
        // Rebuild a generic array (e.g. Il2Cpp[] shopItems) from our List.
        static object NewArray(object oldArr, List<object> items) {
            // Builds a new wrapper of the same generic type as oldArr by filling a managed array
            // of its element type and passing it to that type's constructor. oldArr itself is left
            // as it was.
            var t = oldArr.GetType(); var et = t.GetGenericArguments()[0];
            var arr = Array.CreateInstance(et, items.Count);
            for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
            return Activator.CreateInstance(t, new object[] { arr });
        }

        // Find a trader catalogue entry by its lowercased name
        static object FindShopItemByName(object trader, string name) {
            // Compares each entry's lowercased itemName with name, so name must already be
            // lowercase.
            foreach (var it in Bridge.Enumerate(Bridge.Get(trader, "shopItems"))) {
                if (it == null) continue;
                if (Bridge.Str(Bridge.Get(it, "itemName")).ToLowerInvariant() == name) return it;
            }
            return null;
        }

        /// <summary>
        /// Every 1.5 s of real time while AddShopItem is on, it hooks the trader once, adds our
        /// ShopItem to shopItems if no entry has our name, records its id and object, and makes
        /// sure a UI row shows it. A failure pushes the next attempt 20 s later, or 30 s when
        /// ShopItem is missing.
        /// </summary>
        static void ShopTick() {
            if (!PAddShop.Value || Time.realtimeSinceStartup < _shopNext) return;
            _shopNext = Time.realtimeSinceStartup + 1.5f;
            try {
                var tTrader = Bridge.FindTypeByName("FFTrader");
                if (tTrader == null) return;
                object trader = Bridge.Instances(tTrader).FirstOrDefault();
                if (trader == null) return;
                HookShop(tTrader);
                object arr = Bridge.Get(trader, "shopItems"); if (arr == null) return;

                object mine = FindShopItemByName(trader, ShopName);
                if (mine == null) {
                    // Build a new ShopItem and append it to the trader's list.
                    var tShopItem = tTrader.GetNestedTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == "ShopItem") ?? Bridge.FindTypeByName("ShopItem");
                    if (tShopItem == null) { Log("Shop: ShopItem type not found."); _shopNext += 30; return; }
                    var items = Bridge.Enumerate(arr);
                    // copy the Gun entry's picture and the glowstick's prefab
                    object gunItem = null, glowstickItem = null;
                    foreach (var x in items) {
                        string n = Bridge.Str(Bridge.Get(x, "itemName")).ToLowerInvariant();
                        // The gun entry lends its picture and the glowstick entry its prefab.
                        // Either may be missing, and that property is then left unset.
                        if (n == "gun") gunItem = x;
                        if (n == "glowstick") glowstickItem = x;
                    }
                    // Properties are written through SetP, which writes only properties that exist
                    // and are writable, so a name not found is skipped.
                    mine = Activator.CreateInstance(tShopItem);
                    SetP(mine, "itemName", ShopName);
                    SetP(mine, "itemCost", PShellCost.Value);
                    SetP(mine, "OriginalItemName", ShopName);
                    SetP(mine, "OriginalCost", PShellCost.Value);
                    SetP(mine, "itemDescription", "Shotgun shells. " + PShellsPerCase.Value + " per case.\n\nPress R with the shotgun in hand to load one.");
                    SetP(mine, "saleAllowed", false);
                    SetP(mine, "isHidden", false);
                    object spr = gunItem != null ? Bridge.Get(gunItem, "itemSprite") : null;
                    if (spr != null) SetP(mine, "itemSprite", spr);
                    object pf = glowstickItem != null ? Bridge.Get(glowstickItem, "prefab") : null;
                    if (pf != null) SetP(mine, "prefab", pf);
                    var n2 = new List<object>(items); n2.Add(mine);
                    // The trader's list is replaced by a new array holding the old entries plus
                    // ours.
                    SetP(trader, "shopItems", NewArray(arr, n2));
                    _shopId = Bridge.Str(Bridge.Get(mine, "ShopId"));
                    foreach (var x in items) Log("Shop item '" + Bridge.Str(Bridge.Get(x, "itemName")) + "' id='" + Bridge.Str(Bridge.Get(x, "ShopId")) + "'");
                    _mineItem = mine;
                    Log("Shop: added 'shotgun ammo' (" + PShellCost.Value + ") - shop id '" + _shopId + "', prefab " + (pf != null ? "set" : "MISSING") + ".");
                } else if (_shopId.Length == 0) {
                    _shopId = Bridge.Str(Bridge.Get(mine, "ShopId"));
                }
                _mineItem = mine;

                // One-time check of whether the trader's own lookups find our item by id and by
                // name.
                if (!_lookupLogged) {
                    _lookupLogged = true;
                    Bridge.CallBest(trader, "FindShopItemById", _shopId); object lu1 = Bridge.LastRet;
                    Bridge.CallBest(trader, "FindShopItem", ShopName); object lu2 = Bridge.LastRet;
                    Log("Shop lookup check: byId=" + (lu1 != null) + " byName=" + (lu2 != null));
                }

                // build a proper shop row by copying the game's own (Slot UI, buy button, icon)
                AddShopButtonIfNeeded(trader, mine);
            } catch (Exception e) { Log("ShopTick: " + e.Message); _shopNext += 20; }
        }

        /// <summary>
        /// Waits for FFDataDeck's InitializedShop and returns if a row already shows our item.
        /// Otherwise it clones the last existing row, binds the clone with SetAsItem(mine, deck),
        /// points its buy button at it and appends it to _uiShopItems. A clone that can't be bound
        /// is destroyed.
        /// </summary>
        static void AddShopButtonIfNeeded(object trader, object mine) {
            var tDataDeck = Bridge.FindTypeByName("FFDataDeck");
            var tUiItem = Bridge.FindTypeByName("FFUIShopItem");
            var tBtn = Bridge.FindTypeByName("FFShopBuyBtn");
            if (tDataDeck == null || tUiItem == null || tBtn == null) return;
            object deck = Bridge.Instances(tDataDeck).FirstOrDefault(); if (deck == null) return;
            // Reads the property or, failing that, its backing field.
            object ready = Bridge.Get(deck, "InitializedShop") ?? Bridge.Get(deck, "_InitializedShop_k__BackingField");
            if (!(ready is bool) || !(bool)ready) return;            // shop UI not built yet
            object ui = Bridge.Get(deck, "_uiShopItems"); if (ui == null) return;
            var rows = Bridge.Enumerate(ui);
            foreach (var r in rows) {
                object data = Bridge.Get(r, "ItemData");
                if (data != null && Bridge.Str(Bridge.Get(data, "itemName")).ToLowerInvariant() == ShopName) return;
            }
            if (rows.Count == 0) return;
            var template = rows[rows.Count - 1] as Component; if (template == null) return;
            Transform tpl = template.transform;
            // UI slots may sit under anchor children alongside the layout group children
            var layout = Bridge.Get(deck, "layoutParent") as Transform;
            // Walks up from the template to the child directly under layoutParent so the whole
            // slot is cloned; if layoutParent is not an ancestor, the template itself is used.
            // Without a layout parent, the template's parent is used when a buy button lies under
            // it.
            if (layout != null) { while (tpl.parent != null && tpl.parent != layout) tpl = tpl.parent; if (tpl.parent != layout) tpl = template.transform; }
            else if (tpl.parent != null && Bridge.Comp(tpl.parent, tBtn, true) != null) tpl = tpl.parent;

            // The clone goes next to the template, under the same parent.
            var clone = UnityEngine.Object.Instantiate(tpl.gameObject, tpl.parent);
            var newUi = Bridge.Comp(clone, tUiItem, true);
            if (newUi == null || !Bridge.CallBest(newUi, "SetAsItem", mine, deck)) {
                Log("Shop: could not build the shop row: " + Bridge.LastErr);
                UnityEngine.Object.Destroy(clone); return;
            }
            var newBtn = Bridge.Comp(clone, tBtn, true);
            if (newBtn != null) { try { SetP(newBtn, "shopItem", newUi); } catch { } }
            var rows2 = new List<object>(rows); rows2.Add(newUi);
            try { SetP(deck, "_uiShopItems", NewArray(ui, rows2)); } catch { }
            Log("Shop: built a shop row for '" + ShopName + "' (copied '" + tpl.name + "', buy button " + (newBtn != null ? "found" : "NOT found") + ").");
        }

        // Hook the trader once: trace shop clicks and buys, add the lookup fallback for our
        // item, and catch the purchase RPCs.
        static void HookShop(Type tTrader) {
            if (_shopHooked) return;
            _shopHooked = true;
            var pre = new HarmonyMethod(typeof(Core).GetMethod("BuyPre", BindingFlags.NonPublic | BindingFlags.Static));
            var post = new HarmonyMethod(typeof(Core).GetMethod("BuyPost", BindingFlags.NonPublic | BindingFlags.Static));
            var paid = new HarmonyMethod(typeof(Core).GetMethod("PaidPost", BindingFlags.NonPublic | BindingFlags.Static));
            var trace = new HarmonyMethod(typeof(Core).GetMethod("TracePre", BindingFlags.NonPublic | BindingFlags.Static));
            var look = new HarmonyMethod(typeof(Core).GetMethod("LookupPost", BindingFlags.NonPublic | BindingFlags.Static));
            // trace the shop buttons' clicks
            foreach (var tn in new[] { "FFShopBuyBtn", "FFUIShopItem" }) {
                var tt = Bridge.FindTypeByName(tn); if (tt == null) continue;
                foreach (var m in tt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (m.Name != "OnLeftClick") continue;
                    try { I.HarmonyInstance.Patch(m, prefix: trace); Log("Tracing " + tn + "." + m.Name); }
                    catch (Exception e) { Log("Trace failed: " + e.Message); }
                }
            }
            // Trader methods: buy calls are only traced, the two lookups get the name and id
            // fallback, the svr_BuyItem RPC logic gets BuyPre and BuyPost, and the
            // obr_PostPurchase RPC logic gets PaidPost.
            foreach (var m in tTrader.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                try {
                    if (m.Name == "BuyItem" || m.Name == "sv_BuyItem" || m.Name == "svr_BuyItem")
                        { I.HarmonyInstance.Patch(m, prefix: trace); Log("Tracing " + m.Name); }
                    if (m.Name == "FindShopItemById" || m.Name == "FindShopItem") { I.HarmonyInstance.Patch(m, postfix: look); Log("Lookup fallback on " + m.Name); }
                    if (m.Name.StartsWith("RpcLogic___svr_BuyItem")) { I.HarmonyInstance.Patch(m, prefix: pre, postfix: post); Log("Hooked " + m.Name); }
                    else if (m.Name.StartsWith("RpcLogic___obr_PostPurchase")) { I.HarmonyInstance.Patch(m, postfix: paid); Log("Hooked " + m.Name); }
                } catch (Exception e) { Log("Hook failed " + m.Name + ": " + e.Message); }
            }
        }

        // Prefix on shop clicks and buys (logs the first clicks)
        static void TracePre(object __instance, object[] __args, MethodBase __originalMethod) {
            try {
                // Logs the first 61 calls; the counter keeps rising after that.
                if (_traceN++ > 60) return;
                string args = "";
                if (__args != null) foreach (var a in __args) {
                    // An argument with an itemName is shown as a ShopItem of that name; anything
                    // else is shown through Bridge.Str.
                    var inner = a != null ? Bridge.Get(a, "itemName") : null;
                    args += (inner != null ? "ShopItem:" + Bridge.Str(inner) : Bridge.Str(a)) + " | ";
                }
                string item = "";
                var data = Bridge.Get(__instance, "ItemData") ?? Bridge.Get(Bridge.Get(__instance, "shopItem"), "ItemData");
                if (data != null) item = " [button item: " + Bridge.Str(Bridge.Get(data, "itemName")) + "]";
                Log("Click chain: " + __originalMethod.Name + "(" + args + ")" + item);
            } catch (Exception e) { Log("TracePre: " + e.Message); }
        }

        // When the game can't find our item, point lookups for its name or id back at it.
        static void LookupPost(object[] __args, ref object __result) {
            // Only a null result is filled in. The first argument is compared, lowercased, with
            // our name and our id.
            try {
                if (__result != null || _mineItem == null || __args == null || __args.Length == 0) return;
                string q = Bridge.Str(__args[0]).ToLowerInvariant();
                if (q == ShopName || (_shopId.Length > 0 && q == _shopId.ToLowerInvariant())) __result = _mineItem;
            } catch { }
        }

        /// <summary>
        /// True when the first argument names our item or matches its ShopId, ignoring case; the id
        /// test is skipped while the id is unknown.
        /// </summary>
        static bool IsMine(object[] args) {
            if (args == null || args.Length == 0) return false;
            string s = Bridge.Str(args[0]).ToLowerInvariant();
            return s == ShopName || (_shopId.Length > 0 && s == _shopId.ToLowerInvariant());
        }

        static void BuyPre(object[] __args) {
            try {
                // EVERY purchase request, so a silent failure is obvious from the log
                if (_buyLog++ < 40) Log("Purchase request: " + (__args != null && __args.Length > 0 ? Bridge.Str(__args[0]) : "?"));
                if (!IsMine(__args)) return;
                // The second argument is taken as the buyer, and FindStandIn uses its position.
                _buyer = __args.Length > 1 ? __args[1] : null;
                // anything loose right now is someone else's - do not vaporise it
                _itemSnap.Clear();
                foreach (var f in Bridge.Instances(Bridge.FindTypeByName("FairyItem")))
                    { var uo = f as UnityEngine.Object; if (uo != null) _itemSnap.Add(uo.GetInstanceID()); }
                // give the spawned case ~0.15s to appear, then clean up for up to 4 s
                _despawnFrom = Time.time + 0.15f;
                _despawnUntil = Time.time + 4f;
                _despawnDone = false;
            } catch (Exception e) { Log("BuyPre: " + e.Message); }
        }
        static void BuyPost(object[] __args) {
            try {
                // the purchase has spawned its item by now: pick the stand-in for DespawnTick
                if (!IsMine(__args) || _despawnDone) return;
                // Only a purchase of our item with its window still open picks a candidate here;
                // DespawnTick still waits for _despawnFrom before destroying it.
                _standIn = FindStandIn(); _standInAt = Time.time;
            } catch (Exception e) { Log("BuyPost: " + e.Message); }
        }
        // The new loose FairyItem that was not there before the purchase, the one nearest the
        // buyer when there are several.
        static object FindStandIn() {
            // Without a buyer position every candidate scores 0, so the first new item found wins.
            bool near = Bridge.TryPos(_buyer, out Vector3 at);
            object best = null; float bestD = float.MaxValue;
            foreach (var f in Bridge.Instances(Bridge.FindTypeByName("FairyItem"))) {
                var uo = f as UnityEngine.Object; if (uo == null || _itemSnap.Contains(uo.GetInstanceID())) continue;
                float d = near && Bridge.TryPos(f, out Vector3 p) ? (p - at).sqrMagnitude : 0f;
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }
        // Inside the purchase window: remove the stand-in item once; log a window that closes
        // with nothing found.
        static void DespawnTick() {
            // Idle until a purchase opens the window and 0.15 s have passed. A missing or
            // destroyed _standIn is searched for again each frame until one turns up or the window
            // closes.
            if (_despawnDone || _despawnFrom < 0f || Time.time < _despawnFrom) return;
            try {
                if ((_standIn as UnityEngine.Object) == null) { _standIn = FindStandIn(); _standInAt = Time.time; }
                var c = _standIn as Component;
                if (c != null) {
                    _despawnDone = true;
                    Log("Removed the purchase's stand-in item '" + c.gameObject.name + "' (picked " + (Time.time - _standInAt).ToString("0.00") + " s ago).");
                    UnityEngine.Object.Destroy(c.gameObject);
                } else if (Time.time > _despawnUntil) {
                    _despawnDone = true;
                    Log("No spawned item to remove after buying '" + ShopName + "'.");
                }
            } catch (Exception e) { _despawnDone = true; Log("DespawnTick: " + e.Message); }
        }
        static void PaidPost(object[] __args) {
            try {
                if (_buyLog++ < 40) Log("Purchase done: " + (__args != null && __args.Length > 0 ? Bridge.Str(__args[0]) : "?"));
                if (!IsMine(__args)) return;
                if (__args.Length < 2 || __args[1] == null) return;
                if (!Bridge.IsOwner(__args[1])) return;                    // only the buyer's client counts
                // ShellsPerCase, with a floor of 1, goes into the pocket of the current save.
                AddShells(Math.Max(1, PShellsPerCase.Value));
                Log("Bought a shell case: " + ShellsAvailable() + " shells in your pocket.");
            } catch (Exception e) { Log("PaidPost: " + e.Message); }
        }

        // Pocket shells, counted per save file and kept in a small text file.
        static string ShellFile { get { return Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "FunctionalShotgun_shells.txt"); } }
        /// <summary>
        /// File format: one key=count per line. The last '=' splits, so keys may contain '='; lines
        /// with an empty key or no number are skipped, and negative counts become 0. A missing file
        /// leaves the map empty.
        /// </summary>
        static void LoadShells() {
            _shellsBySave = new Dictionary<string, int>();
            try {
                if (!File.Exists(ShellFile)) return;
                foreach (var line in File.ReadAllLines(ShellFile)) {
                    int eq = line.LastIndexOf('='); int v;
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1), out v)) _shellsBySave[line.Substring(0, eq)] = Math.Max(0, v);
                }
            } catch (Exception e) { Log("LoadShells: " + e.Message); }
        }
        /// <summary>
        /// Rewrites the whole file from the map on every change.
        /// </summary>
        static void SaveShells() {
            try { File.WriteAllLines(ShellFile, _shellsBySave.Select(kv => kv.Key + "=" + kv.Value).ToArray()); }
            catch (Exception e) { Log("SaveShells: " + e.Message); }
        }
        /// <summary>
        /// Loads first if needed, and returns 0 for a save with no entry.
        /// </summary>
        static int ShellsAvailable() { if (_shellsBySave == null) LoadShells(); return _shellsBySave.TryGetValue(_saveKey, out int v) ? Math.Max(0, v) : 0; }
        /// <summary>
        /// Never goes below 0; for example 1 shell and a 2-shell load leave 0.
        /// </summary>
        static void ConsumeShells(int n) { _shellsBySave[_saveKey] = Math.Max(0, ShellsAvailable() - n); SaveShells(); }
        static void AddShells(int n) { _shellsBySave[_saveKey] = ShellsAvailable() + n; SaveShells(); }

        /// <summary>
        /// Clears the counts of every save, not only the current one, writes the empty file and
        /// drops all per-gun state, so every gun's ammo starts again from -1. It logs when shells
        /// were lost or when the reason is a death.
        /// </summary>
        static void ResetShells(string why) {
            try {
                if (_shellsBySave == null) LoadShells();
                bool had = _shellsBySave.Count > 0 && _shellsBySave.Values.Any(v => v > 0);
                _shellsBySave.Clear(); SaveShells(); _gst.Clear();
                if (had || why.StartsWith("died")) Log("Pocket shells reset to 0 (" + why + ").");
            } catch (Exception e) { Log("ResetShells: " + e.Message); }
        }

        /// <summary>
        /// Postfix on OnLoadGame and OnSaveGame. Loading any save resets the pocket. A save with a
        /// new name switches the key and drops gun state, and if that first sight of the name comes
        /// from OnSaveGame the pocket is reset as well. Example: loading 'slot2' resets everything,
        /// then sets the key to 'slot2' with 0 shells.
        /// </summary>
        static void SaveNamePost(object[] __args, MethodBase __originalMethod) {
            try {
                string m = __originalMethod != null ? __originalMethod.Name : "";
                string name = __args != null && __args.Length > 0 && __args[0] != null ? Bridge.Str(__args[0]) : "";
                if (m == "OnLoadGame") ResetShells("save loaded");
                if (name.Length == 0 || name == _saveKey) return;
                if (m == "OnSaveGame") ResetShells("switched to another save");   // fresh file / new game
                _saveKey = name; _gst.Clear();
                Log("Save file: '" + name + "' - " + ShellsAvailable() + " shells in your pocket.");
            } catch (Exception e) { Log("SaveNamePost: " + e.Message); }
        }

        // a reset / new-save method ran: zero the shells
        static void ResetPost(MethodBase __originalMethod) { ResetShells("save reset: " + (__originalMethod != null ? __originalMethod.Name : "?")); }

        // ---- death: drop shells on death so a resurrect never brings them back ----
        static void DeathPost(object __instance, MethodBase __originalMethod) {
            try {
                // several death paths can fire for one death; only the local player's
                // death counts, at most once every 2 s
                var ply = __instance as Component; object who = __instance;
                // When the patched object has no IsOwner member of its own, its FFPlayer component
                // is asked instead.
                if (ply != null && Bridge.Get(__instance, "IsOwner") == null) who = Bridge.Comp(ply, Bridge.FindTypeByName("FFPlayer"), false) ?? __instance;
                if (!(Bridge.IsOwner(who) || Bridge.IsOwner(__instance))) return;     // not my character
                if (Time.time - _lastDeath < 2f) return;
                _lastDeath = Time.time;
                ResetShells("died (" + (__originalMethod != null ? __originalMethod.Name : "?") + ")");
            } catch (Exception e) { Log("DeathPost: " + e.Message); }
        }
        // Backup for the death hooks: watch the local player's health reaching 0.
        static void PollDeath() {
            // Every 0.5 s of real time, reads the local player's condition hp. Only a change from
            // alive to hp at or below 0 can reset, and only if no death reset happened in the last
            // 2 s.
            if (Time.realtimeSinceStartup < _deadPoll) return;
            _deadPoll = Time.realtimeSinceStartup + 0.5f;
            try {
                object p = Bridge.LocalOf(Bridge.FindTypeByName("FFPlayer"));
                if (p == null) return;
                object cond = Bridge.Get(p, "Condition") ?? Bridge.Comp(p, Bridge.FindTypeByName("FairyCondition"), true);
                if (cond == null) return;
                object hp = Bridge.Get(cond, "hp"); if (!(hp is float)) return;
                bool dead = (float)hp <= 0f;
                if (dead && !_deadSeen) {
                    _deadSeen = true;
                    if (Time.time - _lastDeath > 2f) { _lastDeath = Time.time; ResetShells("died (health 0)"); }
                } else if (!dead) _deadSeen = false;
            } catch { }
        }

        /// <summary>
        /// Runs once FFPlayer exists, retrying every 4 s. It patches the parameterless death
        /// methods on the player and actor types, and the FairyCoreManager methods whose names
        /// exactly match the reset list.
        /// </summary>
        static void HookDeath() {
            if (_deathHooked || Time.realtimeSinceStartup < _deathHookNext) return;
            _deathHookNext = Time.realtimeSinceStartup + 4f;
            if (Bridge.FindTypeByName("FFPlayer") == null) return;
            _deathHooked = true;
            var post = new HarmonyMethod(typeof(Core).GetMethod("DeathPost", BindingFlags.NonPublic | BindingFlags.Static));
            var rpost = new HarmonyMethod(typeof(Core).GetMethod("ResetPost", BindingFlags.NonPublic | BindingFlags.Static));
            var deathNames = new HashSet<string> { "OnDeath", "svr_OnDeath", "obr_OnDeath", "OnDyingToKillSequence", "BeginFogDelayedDeath", "BeginFogDeathFade" };
            int n = 0;
            foreach (var tn in new[] { "FFPlayer", "FairyPlayer", "FairyActor" }) {
                var t = Bridge.FindTypeByName(tn); if (t == null) continue;
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    try { if (deathNames.Contains(m.Name) && m.GetParameters().Length == 0) { I.HarmonyInstance.Patch(m, postfix: post); n++; Log("Hooked death: " + t.Name + "." + m.Name); } }
                    catch (Exception e) { Log("Hook failed " + m.Name + ": " + e.Message); }
                }
            }
            // save reset: looks for the game's own reset/new-save style methods
            var tCM = Bridge.FindTypeByName("FairyCoreManager");
            if (tCM != null) {
                var re = new Regex("^(NewGame|StartNewGame|OnNewGame|CreateNewSave|NewSave|ResetSave|ResetGame|ResetProgress|DeleteSave|DeleteGame|WipeSave|ClearSave|Restart|GameOver)$");
                foreach (var m in tCM.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    try { if (re.IsMatch(m.Name)) { I.HarmonyInstance.Patch(m, postfix: rpost); n++; Log("Hooked reset: " + m.Name); } }
                    catch (Exception e) { Log("Hook failed " + m.Name + ": " + e.Message); }
                }
            }
            Log("Death/reset hooks: " + n + " (health check is the backup).");
        }

        // Hook the save switcher once FairyCoreManager exists (it may be created after us).
        static float _gunScan;
        /// <summary>
        /// Called each frame from OnUpdate. HookDeath and PollDeath run before the save-hook
        /// throttle so they keep their own timing.
        /// </summary>
        static void HookSaves() {
            HookDeath();
            PollDeath();
            if (_saveHooked || Time.realtimeSinceStartup < _saveHookNext) return;
            _saveHookNext = Time.realtimeSinceStartup + 3f;   // the manager appears late; scan rarely
            // the save name arrives through FairyCoreManager.OnLoadGame / OnSaveGame
            var t = Bridge.FindTypeByName("FairyCoreManager");
            if (t == null) return;                           // not created yet - try again later
            _saveHooked = true;
            var save = new HarmonyMethod(typeof(Core).GetMethod("SaveNamePost", BindingFlags.NonPublic | BindingFlags.Static));
            int n = 0;
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                try { if (m.Name == "OnLoadGame" || m.Name == "OnSaveGame") { I.HarmonyInstance.Patch(m, postfix: save); n++; Log("Hooked " + m.Name); } }
                catch (Exception e) { Log("Hook failed " + m.Name + ": " + e.Message); }
            }
            if (n == 0) Log("Could not find the save-file hooks; shells are shared by all saves.");
        }

        // Reloading loads up to two shells; with NeedShellsToReload they come from the
        // pocket and are spent when the reload completes.
        void StartReload() {
            if (G.Reloading) return;
            FindAssets();   // the reload sound and time come from the same search as the gunfire
            // Example: a 2-shell magazine with 0 loaded gives room 2. With 2 shells in the pocket
            // the load is 2 and takes the full reload time; with 1 shell the load is 1 and takes
            // half of it.
            int room = Math.Max(1, Mag) - Math.Max(0, G.Ammo);
            if (room <= 0) return;
            // Free reloads count as 2 available, the most a single reload ever loads.
            int avail = PNeedShells.Value && !_cFree ? ShellsAvailable() : 2;
            if (avail <= 0) return;
            G.LoadCount = Math.Min(room, Math.Min(2, avail));
            G.Reloading = true;
            // Reload time: the setting if positive, else the FFTheAbandonedOneAI's reloadTime,
            // else 2.2 s.
            float dur = PReload.Value > 0f ? PReload.Value : (_aiReload > 0f ? _aiReload : 2.2f);
            // With instant reload, OnUpdate finishes the reload at its very next check.
            G.ReloadDone = _cInstant ? Time.time : (Time.time + (G.LoadCount >= 2 ? dur : dur * 0.5f));
            var rcam = Camera.main;
            // The reload sound plays half a metre in front of the camera.
            if (rcam != null) PlaySound(_kitReload, _clipReload, rcam.transform.position + rcam.transform.forward * 0.5f);
        }

        // The game's static Weapon.PressReload(), or the R key directly
        bool ReloadPressed() {
            // The search for a static PressReload on any type named Weapon happens once. A true
            // result counts as a press; otherwise the R key is checked as well.
            try {
                if (!_prSearched) {
                    _prSearched = true;
                    var tW = Bridge.TypesWhere(t => t.Name == "Weapon" && t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(m => m.Name == "PressReload")).FirstOrDefault();
                    if (tW != null) _pressReload = tW.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == "PressReload" && m.IsStatic && m.GetParameters().Length == 0);
                }
                if (_pressReload != null) { var r = _pressReload.Invoke(null, null); if (r is bool && (bool)r) return true; }
            } catch { }
            try { return Input.GetKeyDown(KeyCode.R); } catch { return false; }
        }

        // keep tracking whichever FFShotgun the local player has equipped
        static bool GunActive() {
            // True only while the current gun reports IsEquipped as true; a missing or non-bool
            // value counts as not equipped.
            if (_gun == null) return false;
            try {
                var eq = Bridge.Get(_gun, "IsEquipped");
                return (eq is bool) && (bool)eq;
            } catch { return false; }
        }
        static void RefreshGun() {
            // A stale/destroyed MonoBehaviour must never stay "the gun".
            if (Time.realtimeSinceStartup < _gunScan) return;
            // Scans every 0.4 s of real time for an equipped FFShotgun owned locally; a gun
            // without a known player is asked about ownership itself.
            _gunScan = Time.realtimeSinceStartup + 0.4f;
            try {
                var tSg = Bridge.FindTypeByName("FFShotgun"); if (tSg == null) return;
                object pick = null;
                foreach (var x in Bridge.Instances(tSg)) {
                    var eq = Bridge.Get(x, "IsEquipped");
                    if (!(eq is bool) || !(bool)eq) continue;
                    var ow = Bridge.Get(x, "ffPlayer") ?? Bridge.Get(x, "Actor");
                    if (ow != null ? Bridge.IsOwner(ow) : Bridge.IsOwner(x)) { pick = x; break; }  // my own gun if several are slotted
                }
                if (pick != null) {
                    var pu = pick as UnityEngine.Object; var gu = _gun as UnityEngine.Object;
                    // Only a different gun replaces _gun, and G then refers to that gun's own
                    // state. When no equipped gun is found, _gun stays unchanged.
                    if (gu == null || pu == null || pu.GetInstanceID() != gu.GetInstanceID()) {
                        _gun = pick;
                        if (G.Ammo < 0) G.Ammo = PNeedShells.Value ? 0 : Math.Max(1, Mag);
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Per frame: hooks, gun tracking, patching, the click gate and effect updates come first,
        /// then the menu key and cursor, the HUD, the shop and despawn ticks, reload completion,
        /// and last the U, F9 and reload keys.
        /// </summary>
        public override void OnUpdate() {
            HookSaves(); RefreshGun(); TryPatch(); ClickGate(); UpdateBullets(); UpdateSparks(); UpdateFlashes(); SilenceDead();

            // F3 toggles the menu. Closing it locks and hides the cursor, and while it is open the
            // cursor is freed every frame.
            if (Input.GetKeyDown(KeyCode.F3)) { _menuOpen = !_menuOpen;
                if (!_menuOpen) try { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; } catch { } }
            if (_menuOpen) try { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } catch { }
            UpdateHud();
            ShopTick(); DespawnTick();
            // A finished reload spends LoadCount pocket shells unless reloads are free, then adds
            // them capped at the magazine; for example 0 loaded plus a load of 2 gives 2.
            if (G.Reloading && Time.time >= G.ReloadDone) {
                G.Reloading = false;
                if (PNeedShells.Value && !_cFree) ConsumeShells(G.LoadCount);
                G.Ammo = Math.Min(Math.Max(1, Mag), Math.Max(0, G.Ammo) + G.LoadCount);
            }

            // U toggles the on-gun safety
            if (GunActive()) { try { if (Input.GetKeyDown(KeyCode.U)) G.Safe = !G.Safe; } catch { } }

            // research dump on demand
            if (GunActive() && Input.GetKeyDown(KeyCode.F9)) Research();

            // reload on PressReload or R
            if (GunActive() && !G.Reloading && !PInfinite.Value && G.Ammo < Mag && ReloadPressed()) StartReload();
        }

        // ================= HUD =================

        static Font GameFont() {
            // Returns the cached font, searching again at most every 10 s while none is found. The
            // order is: a font whose name contains HudFontName, then the source font of any live
            // TMP_Text's font asset, then the first loaded font not named like arial, legacy or
            // liberation.
            if (_font != null || Time.realtimeSinceStartup < _fontScan) return _font;
            _fontScan = Time.realtimeSinceStartup + 10f;
            try {
                string want = (PFont.Value ?? "");
                if (want.Length > 0)
                    foreach (var f in Bridge.InstancesAll(typeof(Font))) {
                        var ff = f as Font; if (ff != null && ff.name.ToLowerInvariant().Contains(want.ToLowerInvariant())) { _font = ff; break; }
                    }
                if (_font == null) {
                    // what the game's own TextMeshPro labels use
                    foreach (var x in Bridge.Instances(Bridge.FindTypeByName("TMP_Text"))) {
                        var fa = Bridge.Get(x, "font"); if (fa == null) continue;
                        var ff = Bridge.Get(fa, "sourceFontFile") as Font; if (ff != null) { _font = ff; break; }
                    }
                }
                if (_font == null)
                    foreach (var f in Bridge.InstancesAll(typeof(Font))) {
                        var ff = f as Font; if (ff == null) continue;
                        string n = ff.name.ToLowerInvariant();
                        if (!n.Contains("arial") && !n.Contains("legacy") && !n.Contains("liberation")) { _font = ff; break; }
                    }
                if (_font != null) Log("HUD font: " + _font.name);
            } catch (Exception e) { Log("GameFont: " + e.Message); }
            return _font;
        }

        // ---- HUD through TextMeshPro: the game's own font and size, no boxes, no shadow ----
        static void SetP(object o, string name, object v) {
            // Writes a property by name if it exists and is writable, and does nothing otherwise;
            // fields are never touched.
            var pi = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (pi != null && pi.CanWrite) pi.SetValue(o, v, null);
        }
        /// <summary>
        /// Builds the TextMeshPro HUD once. It needs the TextMeshProUGUI, Canvas and TMP_Text types
        /// and a live TMP_Text with a font. Missing types or any exception switch the TMP path off
        /// for good; a missing font only waits 3 s for the next try.
        /// </summary>
        static bool EnsureTmpHud() {
            if (_hudFail) return false;
            // Ready stays true only while both the object and the wrapper still exist; otherwise
            // the HUD is built again.
            if (_hudReady && _hudGo != null && _hudTmp != null) return true;
            _hudReady = false;
            if (Time.realtimeSinceStartup < _hudRetry) return false;
            _hudRetry = Time.realtimeSinceStartup + 3f;
            try {
                var tTmp = Bridge.FindTypeByName("TextMeshProUGUI"); var tCanvas = Bridge.FindTypeByName("Canvas"); var tTmpBase = Bridge.FindTypeByName("TMP_Text");
                if (tTmp == null || tCanvas == null || tTmpBase == null) { _hudFail = true; return false; }
                object font = null;
                foreach (var x in Bridge.Instances(tTmpBase)) { font = Bridge.Get(x, "font"); if (font != null) break; }
                if (font == null) return false;
                // draw inside the game's own UI canvas when there is one; otherwise use an
                // overlay canvas of our own
                Transform parentT = null;
                // The parent is looked up by hierarchy path under !FFUIManager, and a Canvas is
                // looked for on that object.
                var fm = GameObject.Find("!FFUIManager/speedrun timer") ?? GameObject.Find("!FFUIManager");
                if (fm != null) { var uc = Bridge.Comp(fm, tCanvas, false) as Component; if (uc != null) parentT = uc.transform; }
                GameObject go;
                if (parentT != null) { go = new GameObject("ModShotgunHud"); go.transform.SetParent(parentT, false); Log("HUD text goes on the game's canvas '" + parentT.name + "'."); }
                else
                {
                    go = new GameObject("ModShotgunHud");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    var cv = go.AddComponent(Il2CppType.From(tCanvas));
                    // The Il2Cpp component is wrapped by constructing the interop type from its
                    // native pointer so its properties can be set by reflection. Sorting order 400
                    // draws it above canvases with lower orders.
                    SetP(Activator.CreateInstance(tCanvas, new object[] { cv.Pointer }), "sortingOrder", 400);
                    Log("HUD text uses its own overlay canvas.");
                }
                var rt0 = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
                // On the game's canvas, the root stretches to fill it.
                if (parentT != null) { rt0.anchorMin = Vector2.zero; rt0.anchorMax = Vector2.one; rt0.offsetMin = Vector2.zero; rt0.offsetMax = Vector2.zero; }
                var go2 = new GameObject("Text");
                go2.transform.SetParent(go.transform, false);
                var tc = go2.AddComponent(Il2CppType.From(tTmp));
                var tmp = Activator.CreateInstance(tTmp, new object[] { tc.Pointer });
                SetP(tmp, "font", font);
                SetP(tmp, "fontSize", 30f);
                SetP(tmp, "richText", true);
                SetP(tmp, "raycastTarget", false);
                var pa = tmp.GetType().GetProperty("alignment");
                if (pa != null) pa.SetValue(tmp, Enum.ToObject(pa.PropertyType, 1028), null);   // bottom right
                // lower right corner
                var trt = go2.GetComponent<RectTransform>();
                trt.anchorMin = new Vector2(1, 0); trt.anchorMax = new Vector2(1, 0); trt.pivot = new Vector2(1, 0);
                // Anchored to the lower right corner, 30 px in from the right and 40 px up, in a
                // 520 by 110 box.
                trt.anchoredPosition = new Vector2(-30f, 40f);
                trt.sizeDelta = new Vector2(520, 110);
                _hudGo = go; _hudTmp = tmp; _hudReady = true; _hudLast = null;
                Log("HUD uses the game's TextMeshPro font.");
                return true;
            } catch (Exception e) { _hudFail = true; Log("TMP HUD unavailable (" + e.Message + "), using plain text."); return false; }
        }

        /// <summary>
        /// Hides the TMP HUD when the setting is off or no gun is equipped. Otherwise it builds the
        /// text each frame and writes it only when it changed. Example: 1 of 2 loaded with 4 in the
        /// pocket shows 'SHELLS  1 / 2   +4' in white; 0 loaded shows it in red.
        /// </summary>
        static void UpdateHud() {
            try {
                if (!PHud.Value || !GunActive()) { if (_hudGo != null && _hudReady && _hudGo.activeSelf) _hudGo.SetActive(false); return; }
                if (!EnsureTmpHud()) return;
                if (!_hudGo.activeSelf) _hudGo.SetActive(true);
                string s = G.Reloading ? "RELOADING..." : (PInfinite.Value ? "SHELLS  INF" : "SHELLS  " + Math.Max(0, G.Ammo) + " / " + Mag + (PNeedShells.Value ? "   +" + ShellsAvailable() : ""));
                string col = (G.Ammo <= 0 || G.Reloading) ? "#FF6650" : "#FFFFFF";
                string safety = G.Safe ? "<color=#FFD94D>SAFETY ON  [U]</color>" : "<color=#BBBBBB>safety off  [U]</color>";
                string text = "<color=" + col + ">" + s + "</color>\n<size=55%>" + safety + "</size>";
                if (text != _hudLast) { _hudLast = text; SetP(_hudTmp, "text", text); }
            } catch { }
        }

        // ---- F3 menu ----
        static void DrawMenu() {
            // IMGUI menu drawn from OnGUI while open; each toggle writes straight into its _c
            // switch.
            if (!_menuOpen) return;
            try {
                var r = _menuRect;
                GUI.Box(r, "Functional Shotgun   (F3 closes)");
                bool f = GUI.Toggle(new Rect(r.x + 16, r.y + 36, r.width - 32, 28), _cFree, "Infinite ammo  (reload with no shells in pocket)");
                bool c = GUI.Toggle(new Rect(r.x + 16, r.y + 70, r.width - 32, 28), _cNoCd, "No shot cooldown");
                bool m = GUI.Toggle(new Rect(r.x + 16, r.y + 104, r.width - 32, 28), _cMag, "Infinite magazine  (2 -> 999 shells)");
                _cHurt = GUI.Toggle(new Rect(r.x + 16, r.y + 138, r.width - 32, 28), _cHurt, "Hurt other players  (bleed > downed > dead)");
                bool ins = GUI.Toggle(new Rect(r.x + 16, r.y + 172, r.width - 32, 28), _cInstant, "Instant reload  (no reload wait)");
                _cFree = f; _cNoCd = c; _cInstant = ins;
                // Turning the infinite magazine on loads 999 shells; turning it off cuts the count
                // back to MagazineSize with a floor of 1.
                if (m != _cMag) { _cMag = m; if (m) G.Ammo = 999; else G.Ammo = Math.Min(G.Ammo, Math.Max(1, PMag.Value)); }
            } catch { }
        }

        /// <summary>
        /// The IMGUI HUD is only a fallback for when the TMP HUD isn't ready. It draws each label
        /// twice: black and offset first (2 px, or 1 px for the small line), then in colour.
        /// </summary>
        public override void OnGUI() {
            DrawMenu();
            // the on-screen text comes from the UI canvas we draw into (see EnsureTmpHud)
            if (_hudReady) return;
            if (!PHud.Value || !GunActive()) return;
            try {
                if (_hud == null) {
                    _hud = new GUIStyle(GUI.skin.label); _hud.fontSize = 26; _hud.alignment = TextAnchor.MiddleRight;
                    _hudSmall = new GUIStyle(GUI.skin.label); _hudSmall.fontSize = 15; _hudSmall.alignment = TextAnchor.MiddleRight;
                }
                Font f = GameFont();
                if (f != null) { _hud.font = f; _hudSmall.font = f; }
                string s = G.Reloading ? "RELOADING..." : (PInfinite.Value ? "SHELLS  INF" : "SHELLS  " + Math.Max(0, G.Ammo) + " / " + Mag + (PNeedShells.Value ? "   +" + ShellsAvailable() : ""));
                // lower right corner
                Rect r = new Rect(Screen.width - 330, Screen.height - 90, 300, 40);
                _hud.normal.textColor = Color.black; GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), s, _hud);   // crisp shadow
                _hud.normal.textColor = (G.Ammo <= 0 || G.Reloading) ? new Color(1f, 0.4f, 0.3f) : Color.white;
                GUI.Label(r, s, _hud);
                string safety = G.Safe ? "SAFETY ON  [U]" : "safety off  [U]";
                Rect r2 = new Rect(r.x, r.y + 34, r.width, 24);
                _hudSmall.normal.textColor = Color.black; GUI.Label(new Rect(r2.x + 1, r2.y + 1, r2.width, r2.height), safety, _hudSmall);
                _hudSmall.normal.textColor = G.Safe ? new Color(1f, 0.85f, 0.3f) : new Color(0.8f, 0.8f, 0.8f);
                GUI.Label(r2, safety, _hudSmall);
            } catch { }
        }

        // ================= diagnostics =================

        static bool NoiseMember(string n) {
            // Filters Il2Cpp interop plumbing and network RPC helper names out of the dumps.
            return n.StartsWith("NativeFieldInfoPtr_") || n.StartsWith("NativeMethodInfoPtr_") || n.Contains("Excuted")
                || n.StartsWith("RpcWriter") || n.StartsWith("RpcReader") || n.StartsWith("NetworkInitialize")
                || n == "isWrapped" || n == "pooledPtr";
        }
        /// <summary>
        /// Lists at most 61 methods declared on the type itself, skipping setters and noise names.
        /// </summary>
        static void DumpType(StringBuilder sb, Type t) {
            sb.AppendLine("TYPE " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : ""));
            int n = 0;
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                if (NoiseMember(m.Name)) continue;
                if (m.DeclaringType != t) continue;
                if (m.Name.StartsWith("set_")) continue;
                if (n++ > 60) break;
                sb.AppendLine("   " + m.ReturnType.Name + " " + m.Name + "(" + string.Join(",", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name)) + ")");
            }
        }
        /// <summary>
        /// The text of a value, cut to 120 characters.
        /// </summary>
        static string Short(object v) {
            if (v == null) return "null";
            var s = Bridge.Str(v); return s.Length > 120 ? s.Substring(0, 120) : s;
        }
        /// <summary>
        /// Invokes every parameterless getter and prints primitives, strings, enums and Unity
        /// object names. Values whose type name says Array or List are expanded one level when
        /// depth is above 0, with shop-item details for entries that have an itemName.
        /// </summary>
        static void DumpInstance(StringBuilder sb, object o, int depth) {
            var t = o.GetType();
            sb.AppendLine("INSTANCE " + t.Name);
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                if (!m.Name.StartsWith("get_") || m.GetParameters().Length != 0 || NoiseMember(m.Name) || m.Name.Contains("BackingField")) continue;
                object v;
                try { v = m.Invoke(o, null); } catch { continue; }
                string nm = m.Name.Substring(4);
                if (v == null || v is string || v is bool || v is int || v is float || v is long || v is double || v.GetType().IsEnum || v.GetType().IsPrimitive) {
                    sb.AppendLine("   " + nm + " = " + Short(v)); continue;
                }
                var uo = v as UnityEngine.Object;
                if (uo != null) { sb.AppendLine("   " + nm + " = <" + v.GetType().Name + "> " + uo.name); continue; }
                // enumerate arrays / il2cpp lists one level
                string tn = v.GetType().Name;
                var items = (tn.Contains("Array") || tn.Contains("List")) ? Bridge.Enumerate(v) : new List<object>();
                if (items.Count > 0 && depth > 0) {
                    sb.AppendLine("   " + nm + " = list of " + items.Count);
                    int k = 0;
                    foreach (var e in items) {
                        if (k++ > 60) break;
                        if (e == null) continue;
                        var inner = Bridge.Get(e, "itemName");
                        var pf = Bridge.Get(e, "prefab") as UnityEngine.Object;
                        if (inner != null) sb.AppendLine("      - '" + Short(inner) + "' cost=" + Short(Bridge.Get(e, "itemCost")) + " prefab=" + (pf != null ? pf.name : "null") + " hidden=" + Short(Bridge.Get(e, "isHidden")) + " desc=" + Short(Bridge.Get(e, "itemDescription")));
                        else sb.AppendLine("      - " + e.GetType().Name + " " + Short(e));
                    }
                } else sb.AppendLine("   " + nm + " = <" + v.GetType().Name + ">");
            }
        }
        /// <summary>
        /// F9 diagnostic. It writes FunctionalShotgun_research.txt in the user-data folder, listing
        /// the methods of types named like shop, currency or equipment, up to three live instances
        /// of each shop type, the held gun's click kit, player and condition methods matching
        /// damage and status words, the local player's getters, and every loaded font.
        /// </summary>
        static void Research() {
            try {
                var sb = new StringBuilder();
                string[] keys = { "trader", "datadeck", "currency", "wallet", "money", "cash", "shop", "supplier", "ecd", "ffequipment", "fairyequipment", "fairyaudiokit", "fairyspawnablekit", "ffinventory" };
                string[] skip = { "Il2CppSteamworks", "Il2CppHeathen", "UnityEngine", "Il2CppSystem", "Il2CppDissonance", "System." };
                var hit = Bridge.TypesWhere(t => {
                    string fn = t.FullName ?? "";
                    foreach (var s in skip) if (fn.StartsWith(s)) return false;
                    string nl = t.Name.ToLowerInvariant();
                    foreach (var k in keys) if (nl.Contains(k)) return true;
                    return false;
                });
                sb.AppendLine("== matching types: " + hit.Count);
                foreach (var t in hit.Take(60)) DumpType(sb, t);
                sb.AppendLine("== live instances");
                foreach (var tn in new[] { "FFTrader", "FFDataDeck", "FFShopBuyBtn", "FFUIShopItem" }) {
                    var t = Bridge.FindTypeByName(tn); if (t == null) { sb.AppendLine("(no type " + tn + ")"); continue; }
                    int k = 0;
                    foreach (var x in Bridge.Instances(t)) { if (k++ > 2) break; DumpInstance(sb, x, 1); }
                    if (k == 0) sb.AppendLine("(no live " + tn + " - open the shop / stand near the supplier and press F9 again)");
                }
                if (_gun != null) {
                    sb.AppendLine("== gun click kit");
                    var kit = Bridge.Get(_gun, "noAmmoClick");
                    if (kit != null) { DumpType(sb, kit.GetType()); DumpInstance(sb, kit, 1); }
                    else sb.AppendLine("noAmmoClick is null");
                }
                // player / condition methods worth knowing about
                sb.AppendLine("== player / condition methods (filtered)");
                try {
                    string[] want = { "bleed", "down", "incap", "crawl", "revive", "kill", "die", "dead", "damage", "hp", "health", "stun", "infect", "status", "effect", "wound" };
                    foreach (var tn in new[] { "FFPlayer", "FairyPlayer", "FairyActor", "FairyCondition" }) {
                        var t = Bridge.FindTypeByName(tn); if (t == null) continue;
                        sb.AppendLine("TYPE " + t.FullName);
                        foreach (var mm in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                            string n = mm.Name.ToLowerInvariant();
                            if (NoiseMember(mm.Name)) continue;
                            if (!want.Any(x => n.Contains(x))) continue;
                            sb.AppendLine("   " + mm.DeclaringType.Name + "." + mm.ReturnType.Name + " " + mm.Name + "(" + string.Join(",", mm.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name)) + ")");
                        }
                    }
                    // anything else worth keeping with condition-ish words
                    foreach (var t in Bridge.TypesWhere(x => (x.FullName ?? "").StartsWith("Il2Cppmade") && (x.Name.ToLowerInvariant().Contains("condition") || x.Name.ToLowerInvariant().Contains("bleed") || x.Name.ToLowerInvariant().Contains("downed") || x.Name.ToLowerInvariant().Contains("incapac"))).Take(25))
                        DumpType(sb, t);
                    object lp = Bridge.LocalOf(Bridge.FindTypeByName("FFPlayer"));
                    if (lp != null) { sb.AppendLine("== local player"); DumpInstance(sb, lp, 0); }
                } catch (Exception e) { sb.AppendLine("(player research failed: " + e.Message + ")"); }
                // UI fonts, in case we need to match the game's
                sb.AppendLine("== fonts");
                foreach (var f in Bridge.InstancesAll(typeof(Font))) { var ff = f as Font; if (ff != null) sb.AppendLine("   Font " + ff.name); }
                string p = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "FunctionalShotgun_research.txt");
                File.WriteAllText(p, sb.ToString());
                Log("Research written to " + p);
            } catch (Exception e) { Log("Research: " + e); }
        }
        
        // ================= assets =================

        static bool Bad(string n) {
            // True when a name contains any BadWords entry; the callers lowercase names before
            // asking.
            foreach (var b in BadWords) if (n.Contains(b)) return true;
            return false;
        }
        /// <summary>
        /// Runs at most every 5 s of game time, and stops searching once fire, impact and a reload
        /// kit or clip are all known. Sources in order: the FFTheAbandonedOneAI's kits, reload clip
        /// and reload time; then FairyAudioKits matched by name; then, only while no fire kit or
        /// clip exists, loose AudioClips matched by name.
        /// </summary>
        void FindAssets() {
            if (Time.time < _nextAssetScan) return;
            if (_kitFire != null && _kitImpact != null && (_kitReload != null || _clipReload != null)) return;
            _nextAssetScan = Time.time + 5f;
            try {
                // The Abandoned One carries the gunfire, impact and reload sounds
                var tAO = Bridge.FindTypeByName("FFTheAbandonedOneAI");
                var ao = Bridge.Instances(tAO).FirstOrDefault() ?? Bridge.InstancesAll(tAO).FirstOrDefault();
                if (ao != null) {
                    if (_kitFire == null) _kitFire = Bridge.Get(ao, "gunfireAudioKit");
                    if (_kitImpact == null) _kitImpact = Bridge.Get(ao, "impactAudioKit");
                    if (_clipReload == null) _clipReload = Bridge.Get(Bridge.Get(ao, "reloadSource"), "clip") as AudioClip;
                    object rt = Bridge.Get(ao, "reloadTime"); if (rt is float) _aiReload = (float)rt;
                    Log("Found the Abandoned One: gunfire kit = " + (_kitFire != null ? Bridge.Str(Bridge.Get(_kitFire, "name")) : "none")
                        + ", impact kit = " + (_kitImpact != null ? Bridge.Str(Bridge.Get(_kitImpact, "name")) : "none")
                        + ", reload time = " + _aiReload);
                }

                // otherwise search the audio kits by name
                if (_kitFire == null || _kitImpact == null || _kitReload == null) {
                    int logged = 0;
                    foreach (var k in Bridge.InstancesAll(Bridge.FindTypeByName("FairyAudioKit"))) {
                        string n = Bridge.Str(Bridge.Get(k, "name")).ToLowerInvariant();
                        if (logged < 40 && (n.Contains("gun") || n.Contains("shot") || n.Contains("fire") || n.Contains("impact") || n.Contains("reload"))) { Log("audio kit: " + n); logged++; }
                        // Example: a kit named 'shotgun_fire' becomes the fire kit, while
                        // 'shotgun_reload' is rejected by BadWords for fire and can only become
                        // the reload kit.
                        if (_kitFire == null && n.Contains("shotgun") && !Bad(n)) _kitFire = k;
                        if (_kitReload == null && n.Contains("shotgun") && n.Contains("reload")) _kitReload = k;
                        if (_kitImpact == null && n.Contains("impact") && (n.Contains("shotgun") || n.Contains("bullet") || n.Contains("gun"))) _kitImpact = k;
                    }
                }
                // last resort: loose clip by name
                if (_kitFire == null && _clipFire == null) {
                    foreach (var c in Bridge.InstancesAll(typeof(AudioClip))) {
                        var clip = c as AudioClip; if (clip == null) continue;
                        string n = clip.name.ToLowerInvariant();
                        if (_clipFire == null && (n.Contains("shotgun") || n.Contains("gunshot")) && !Bad(n)) _clipFire = clip;
                        if (_clipReload == null && n.Contains("shotgun") && n.Contains("reload")) _clipReload = clip;
                    }
                    if (_clipFire != null) Log("Using loose clip for gunfire: " + _clipFire.name);
                }
            } catch (Exception e) { Log("FindAssets: " + e.Message); }
        }

        // 3D audio at a point: a random clip from the kit (or the fallback clip) at the
        // kit's volume times the Volume setting.
        void PlaySound(object kit, AudioClip fallback, Vector3 pos) {
            try {
                AudioClip clip = null; float vol = 1f;
                if (kit != null) {
                    if (Bridge.CallBest(kit, "GetRandomSound")) clip = Bridge.LastRet as AudioClip;
                    object vv = Bridge.Get(kit, "volume"); if (vv is float) vol = (float)vv;
                }
                if (clip == null) clip = fallback;
                if (clip == null) return;
                // Volume is the kit's volume times the Volume setting, clamped to 0–1; for example
                // 0.8 × 1.5 plays at 1.
                AudioSource.PlayClipAtPoint(clip, pos, Mathf.Clamp01(vol * PVolume.Value));
            } catch (Exception e) { Log("PlaySound: " + e.Message); }
        }

        // ================= muzzle flash =================

        // Fade the flash lights out and destroy them when their time runs out.
        static void UpdateFlashes() {
            // Flash curve: full intensity for the first 35% of its life, then a squared fade to 0.
            // Example: at 60% of life ph = 1 − 0.25/0.65 ≈ 0.615, and squared that is about 0.38.
            if (_fls.Count == 0) return;
            float dt = Time.deltaTime;
            for (int i = _fls.Count - 1; i >= 0; i--) {
                var L = _fls[i];
                try {
                    L.T += dt;
                    if (L.Go == null || L.T >= L.Life) { if (L.Go != null) UnityEngine.Object.Destroy(L.Go); _fls.RemoveAt(i); continue; }
                    float k = L.T / L.Life; float ph = k < 0.35f ? 1f : 1f - (k - 0.35f) / 0.65f; ph *= ph;
                    if (L.U != null) L.U.intensity = L.I0 * ph;
                    else if (L.Comp != null) Bridge.Set(L.Comp, "intensity", L.I0 * ph);
                } catch { _fls.RemoveAt(i); }
            }
        }

        // Copy the game's UL_FastLight muzzle light once (intensity, range, colour), flash
        // one at the point, plus a plain Unity point light.
        void LightFlash(Vector3 pos, float seconds, float scale) {
            try {
                if (_tFL == null) _tFL = Bridge.FindTypeByName("UL_FastLight");
                // The game's muzzle light is copied at most every 8 s until one is found, taken
                // from UL_FastLight objects whose names contain muzzle or flash.
                if (_tFL != null && _flInt < 0 && Time.time > _flScan) {
                    _flScan = Time.time + 8f;
                    foreach (var f in Bridge.InstancesAll(_tFL)) {
                        var go = Bridge.Get(f, "gameObject") as GameObject;
                        string n = go != null ? go.name.ToLowerInvariant() : "";
                        if (n.Contains("muzzle") || n.Contains("flash")) {
                            var iv = Bridge.Get(f, "intensity"); var rv = Bridge.Get(f, "range"); var cv = Bridge.Get(f, "color");
                            if (iv is float && rv is float) { _flInt = (float)iv; _flRange = (float)rv; if (cv is Color) _flCol = (Color)cv; Log("Copied the game's muzzle light '" + go.name + "': intensity " + _flInt + ", range " + _flRange); break; }
                        }
                    }
                }
                if (_tFL != null) {
                    var go = new GameObject("ModShotgunFlash"); go.SetActive(false);   // stays off until every property is set
                    go.transform.position = pos;
                    var comp = go.AddComponent(Il2CppType.From(_tFL));
                    Bridge.Set(comp, "color", _flCol);
                    Bridge.Set(comp, "intensity", (_flInt > 0 ? _flInt : PFlashInt.Value) * scale);
                    // Range is scaled by at least 0.5, so a small impact flash at scale 0.25 keeps
                    // half the range.
                    Bridge.Set(comp, "range", (_flRange > 0 ? _flRange : PFlashRange.Value) * Mathf.Max(0.5f, scale));
                    go.SetActive(true);
                    // Both lights live 1.7 times the requested seconds; for example 0.09 s gives
                    // about 0.15 s.
                    _fls.Add(new Fl { Go = go, Comp = comp, Life = seconds * 1.7f, I0 = (_flInt > 0 ? _flInt : PFlashInt.Value) * scale });
                }
                // plus a plain Unity light
                var go2 = new GameObject("ModShotgunFlashU"); go2.transform.position = pos;
                var L = go2.AddComponent<Light>();
                L.type = LightType.Point; L.color = _flCol; L.range = PFlashRange.Value; L.intensity = PFlashInt.Value * scale; L.shadows = LightShadows.None;
                _fls.Add(new Fl { Go = go2, U = L, Life = seconds * 1.7f, I0 = PFlashInt.Value * scale });
            } catch (Exception e) { if (!_fxLogged) { _fxLogged = true; Log("LightFlash: " + e.Message); } }
        }

        // ---------------- reused firecracker explosion particles ----------------

        // ParticleSystem.main, read and written by property name
        static float MainNum(ParticleSystem p, string name) {
            // Reads a float from ParticleSystem.main by property name; a missing or non-float
            // property reads as 0.
            try {
                object main = typeof(ParticleSystem).GetProperty("main").GetValue(p, null);
                var pi = main.GetType().GetProperty(name);
                return pi != null && pi.GetValue(main, null) is float ? (float)pi.GetValue(main, null) : 0f;
            } catch { return 0f; }
        }
        /// <summary>
        /// Sets a float on ParticleSystem.main by property name; errors are ignored.
        /// </summary>
        static void SetMain(ParticleSystem p, string name, float val) {
            try {
                object main = typeof(ParticleSystem).GetProperty("main").GetValue(p, null);
                var pi = main.GetType().GetProperty(name);
                if (pi != null) pi.SetValue(main, val, null);
            } catch { }
        }

        // Spawn a detached copy of the game's firecracker explosion at a position, pointed
        // along 'dir', sped up so it plays out within 'seconds'; its sounds are switched off.
        bool FireworkFx(Vector3 pos, Vector3 dir, float scale, float seconds) { return FireworkFx(pos, dir, scale, seconds, false); }
        // noSmoke: emitters named like smoke (or, when none is, the longest-lived ones) are dropped.
        bool FireworkFx(Vector3 pos, Vector3 dir, float scale, float seconds, bool noSmoke) {
            // Clones the firecracker explosion, detaches it at pos facing dir, scales it from the
            // original's world scale, mutes its sounds, and speeds every kept emitter so its
            // natural play time fits into the given seconds (clamped to 0.03–2 s). The clone
            // destroys itself just after. Returns false when the setting is off or no effect is
            // available.
            if (!PFirecracker.Value) return false;
            try {
                // Searched for every 6 s until found; the first failure also logs the pool ids.
                if (_fireFx == null && Time.time > _fxScan) {
                    _fxScan = Time.time + 6f;
                    var tFc = Bridge.FindTypeByName("FFFirecrackers");
                    object fc = Bridge.Instances(tFc).FirstOrDefault() ?? Bridge.InstancesAll(tFc).FirstOrDefault();
                    if (fc != null) {
                        _fireFx = Bridge.Get(fc, "explosionEffect");
                        if (_fireFx != null) Log("Found the firecracker explosion effect.");
                    }
                    if (_fireFx == null && !_fxLogged) {
                        _fxLogged = true;
                        Log("No firecracker effect is loaded yet (hold or drop firecrackers once); using the built-in flash.");
                        LogPoolIds();
                    }
                }
                var fx = _fireFx as ParticleSystem; if (fx == null) return false;
                var go = UnityEngine.Object.Instantiate(fx.gameObject);
                go.transform.SetParent(null, true);
                go.transform.position = pos;
                go.transform.rotation = Quaternion.LookRotation(dir == Vector3.zero ? Vector3.forward : dir);
                go.transform.localScale = fx.gameObject.transform.lossyScale * Mathf.Max(0.05f, scale);
                go.SetActive(true);
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
                float life = Mathf.Clamp(seconds, 0.03f, 2f);
                var parts = new List<ParticleSystem>();
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) if (ps != null) parts.Add(ps);
                if (!_fxNamesLogged) {
                    _fxNamesLogged = true;
                    var names = new List<string>();
                    foreach (var ps in parts) names.Add(ps.gameObject.name + " (life " + MainNum(ps, "startLifetimeMultiplier").ToString("0.0") + "s)");
                    Log("Firecracker effect parts: " + string.Join(", ", names));
                }
                if (noSmoke) {
                    var keep = new List<ParticleSystem>();
                    bool named = false;
                    foreach (var ps in parts) if (_smokeRx.IsMatch(ps.gameObject.name)) named = true;
                    float longest = 0f;
                    foreach (var ps in parts) longest = Mathf.Max(longest, MainNum(ps, "startLifetimeMultiplier"));
                    foreach (var ps in parts) {
                        float lt = MainNum(ps, "startLifetimeMultiplier");
                        // When any emitter has a smoke-like name, only those are dropped.
                        // Otherwise, with several emitters and one lasting at least 1 s, those
                        // within 75% of the longest lifetime count as smoke. Example: lifetimes
                        // 0.4, 2 and 1.6 s drop the 2 and 1.6 s ones.
                        bool smoke = named ? _smokeRx.IsMatch(ps.gameObject.name) : parts.Count > 1 && longest >= 1f && lt >= longest * 0.75f;
                        // A smoke emitter on the root object can't be deactivated without hiding
                        // the whole clone, so it is stopped and cleared instead.
                        if (smoke && ps.gameObject != go) ps.gameObject.SetActive(false);
                        else if (smoke) { Bridge.CallBest(ps, "Stop", false); Bridge.CallBest(ps, "Clear", false); }
                        else keep.Add(ps);
                    }
                    parts = keep;
                }
                // The natural length is the longest duration plus start lifetime, at least 0.1 s.
                // Example: 1 s + 0.8 s = 1.8 s squeezed into 0.10 s gives speed 18, within the
                // 1–60 clamp.
                float natural = 0.1f;
                foreach (var ps in parts) {
                    float t = MainNum(ps, "duration") + Math.Max(MainNum(ps, "startLifetimeMultiplier"), 0f);
                    if (t > natural) natural = t;
                }
                float speed = Mathf.Clamp(natural / life, 1f, 60f);
                foreach (var ps in parts) { SetMain(ps, "simulationSpeed", speed); ps.Play(true); }
                UnityEngine.Object.Destroy(go, life + 0.02f);
                return true;
            } catch (Exception e) {
                if (!_fxLogged) { _fxLogged = true; Log("FireworkFx: " + e.Message); }
                return false;
            }
        }

        void LogPoolIds() {   // one-time: the pool ids, for finding effects
            if (_poolLogged) return; _poolLogged = true;
            try {
                object pm = Bridge.Instances(Bridge.FindTypeByName("FairyPoolManager")).FirstOrDefault(); if (pm == null) return;
                var ids = new List<string>();
                foreach (var kit in Bridge.Enumerate(Bridge.Get(pm, "poolKits")))
                    ids.Add(Bridge.Str(Bridge.Get(kit, "poolId")));
                Log("pool ids: " + string.Join(", ", ids));
            } catch { }
        }

        /// <summary>
        /// Example for a local shot: FlashDistance 4 puts the flash 3.1 m past the muzzle point,
        /// which itself sits 0.9 m ahead of the camera, so about 4 m from the eye.
        /// </summary>
        void MuzzleFlash(Vector3 muzzle, Vector3 fwd) {
            // In front of you (no backwards burst into your face)
            Vector3 p = muzzle + fwd * Mathf.Max(0f, PFlashDist.Value - 0.9f);
            LightFlash(p, 0.09f, 1.0f);
            FireworkFx(p, fwd, PFxScale.Value, PFxSeconds.Value);
        }

        /// <summary>
        /// A quarter-strength light and sparks, plus, when firecracker effects are on, a short
        /// explosion along the surface normal that drops smoke unless ImpactSmoke is on.
        /// </summary>
        void ImpactFx(Vector3 pos, Vector3 normal) {
            LightFlash(pos, 0.10f, 0.25f);
            ImpactSparks(pos, normal);
            if (_fireFx != null || PFirecracker.Value) FireworkFx(pos, normal, PImpactScale.Value, PImpactSec.Value, !PImpactSmoke.Value);
        }

        // ================= tracers =================

        // A tracer streak flying from a to b.
        void Bullet(Vector3 a, Vector3 b, bool hit) {
            // Uses the shared tracer material, and streaks shorter than 0.3 m are not drawn. The
            // line starts collapsed at a and UpdateBullets grows it; speed and length have floors
            // of 20 m/s and 0.3 m.
            if (!PTracers.Value) return;
            try {
                if (_tracerMat == null) {
                    // the first shader found
                    var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Unlit/Color");
                    if (sh != null) _tracerMat = new Material(sh);
                    else { if (!_fxLogged) { _fxLogged = true; Log("No shader found for bullet streaks."); } return; }
                }
                Vector3 seg = b - a; float dist = seg.magnitude;
                if (dist < 0.3f) return;
                Vector3 dir = seg / dist;
                var go = new GameObject("ModShotgunBullet");
                var lr = go.AddComponent<LineRenderer>();
                lr.positionCount = 2; lr.useWorldSpace = true;
                lr.startWidth = 0.05f; lr.endWidth = 0.015f;
                lr.material = _tracerMat;
                lr.startColor = new Color(1f, 0.97f, 0.75f, 1f);
                lr.endColor   = new Color(1f, 0.55f, 0.15f, 0.35f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.SetPosition(0, a); lr.SetPosition(1, a);
                _buls.Add(new Bul { Go = go, Lr = lr, A = a, Dir = dir, Dist = dist,
                    Speed = Mathf.Max(20f, PBulletSpeed.Value), Len = Mathf.Max(0.3f, PBulletLen.Value), Hit = hit });
            } catch { }
        }

        // ---- sparks ----
        // Additive material for sparks
        static Material SparkMat() {
            // Prefers an additive particle shader and falls back to the plain ones; the material
            // is cached after the first success.
            if (_sparkMat != null) return _sparkMat;
            var sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive")
                  ?? Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Unlit/Color");
            if (sh != null) _sparkMat = new Material(sh); else if (!_fxLogged) { _fxLogged = true; Log("No shader found for sparks."); }
            return _sparkMat;
        }

        // The shared plain material (the tracers' one) used for all the pixels
        static Material PixelMat() {
            // Shares the tracer material, creating it here if Bullet has not done so yet.
            if (_tracerMat == null) {
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Unlit/Color");
                if (sh != null) _tracerMat = new Material(sh);
            }
            return _tracerMat;
        }

        /// <summary>
        /// Starts one spark, reusing a pooled one whose object still exists; pooled entries whose
        /// objects were destroyed are thrown away. Nothing is spawned past 600 live sparks or
        /// without a material.
        /// </summary>
        static void Spark(Vector3 pos, Vector3 vel, float life, float w0, float w1,
                          Color c0, Color c1, float grav, float drag, float trail, Material mat) {
            if (_spk.Count > 600 || mat == null) return;
            try {
                Spk s = null;
                while (_spkFree.Count > 0) { s = _spkFree.Pop(); if (s.Go != null) break; s = null; }
                if (s == null) {
                    var go = new GameObject("ModShotgunSpark");
                    var lr = go.AddComponent<LineRenderer>();
                    lr.positionCount = 2; lr.useWorldSpace = true;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    s = new Spk { Go = go, Lr = lr };
                }
                s.Go.SetActive(true); s.Lr.material = mat;
                s.P = pos; s.V = vel; s.T = 0; s.Life = Mathf.Max(0.03f, life);
                s.W0 = w0; s.W1 = w1; s.C0 = c0; s.C1 = c1; s.Grav = grav; s.Drag = drag; s.Trail = trail;
                s.Lr.SetPosition(0, pos); s.Lr.SetPosition(1, pos);
                s.Lr.startWidth = w0; s.Lr.endWidth = w1; s.Lr.startColor = c0; s.Lr.endColor = c1;
                _spk.Add(s);
            } catch { }
        }

        /// <summary>
        /// Each frame gravity pulls the spark down, drag scales its velocity by 1 − Drag·dt (never
        /// below 0), and then it moves. Example: drag 3.2 at 60 fps keeps about 94.7% of the speed
        /// per frame.
        /// </summary>
        static void UpdateSparks() {
            if (_spk.Count == 0) return;
            float dt = Time.deltaTime; if (dt <= 0f) return;
            // camera, to keep the pixels a fixed size on screen
            Transform ct = null; float px = 0f;
            try {
                var cam = Camera.main;
                // px is the world size of one screen pixel at 1 m from the camera, 2·tan(fov/2)
                // divided by the screen height. Example: a 60-degree field of view on a 1080-line
                // screen gives about 0.00107 m.
                if (cam != null) { ct = cam.transform; px = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, Screen.height); }
            } catch { }
            for (int i = _spk.Count - 1; i >= 0; i--) {
                var s = _spk[i];
                try {
                    s.T += dt;
                    if (s.Go == null) { _spk.RemoveAt(i); continue; }
                    // A spark that has ended is switched off and kept for reuse, up to 400. Beyond
                    // that its object is destroyed.
                    if (s.T >= s.Life) { s.Go.SetActive(false); _spk.RemoveAt(i); if (_spkFree.Count < 400) _spkFree.Push(s); else UnityEngine.Object.Destroy(s.Go); continue; }
                    float f = s.T / s.Life;
                    s.V += Vector3.down * (s.Grav * dt);
                    float keep = 1f - s.Drag * dt; if (keep < 0f) keep = 0f;
                    s.V *= keep;
                    s.P += s.V * dt;
                    // hold full brightness first, then fade out
                    float holdFrac = s.Trail <= 0f ? 0.45f : 0.33f;
                    float alpha = f < holdFrac ? 1f : 1f - (f - holdFrac) / (1f - holdFrac);
                    if (alpha < 0f) alpha = 0f;
                    alpha = alpha * alpha * (3f - 2f * alpha);   // smooth falloff
                    float vel = s.V.magnitude;
                    Vector3 dir = vel > 0.01f ? s.V / vel : Vector3.up;
                    float wa = Mathf.Lerp(s.W0, s.W1, f);
                    if (s.Trail <= 0f) {
                        // Beads: a square of about wa pixels, a little bigger close up
                        float d = ct != null ? Mathf.Max(0.1f, Vector3.Dot(s.P - ct.position, ct.forward)) : 2f;
                        // A bead 1 m away is scaled by 1.8 (the clamp), one 2.5 m or farther by 1,
                        // so close beads look slightly larger; multiplying by px·d keeps the rest
                        // at a fixed pixel size.
                        float perspc = Mathf.Clamp(2.5f / d, 1f, 1.8f);
                        float world = px > 0f ? wa * perspc * px * d : wa * 0.006f;
                        Vector3 right = ct != null ? ct.right : Vector3.right;
                        s.Lr.SetPosition(0, s.P - right * (world * 0.5f));
                        s.Lr.SetPosition(1, s.P + right * (world * 0.5f));
                        s.Lr.startWidth = world; s.Lr.endWidth = world;
                    } else {
                        // Streak length follows the distance moved this frame times Trail times 7,
                        // clamped to 0.03–4 m.
                        float trail = Mathf.Clamp(s.Trail * vel * dt * 7f, 0.03f, 4f);
                        s.Lr.SetPosition(0, s.P - dir * trail); s.Lr.SetPosition(1, s.P);
                        s.Lr.startWidth = wa; s.Lr.endWidth = wa * 0.3f;
                    }
                    if (s.Trail <= 0f) {
                        Color cb = Color.Lerp(s.C0, s.C1, f); s.Lr.startColor = new Color(cb.r, cb.g, cb.b, cb.a * alpha); s.Lr.endColor = new Color(cb.r, cb.g, cb.b, cb.a * alpha);
                    } else { s.Lr.startColor = new Color(s.C0.r, s.C0.g, s.C0.b, s.C0.a * alpha); s.Lr.endColor = new Color(s.C1.r, s.C1.g, s.C1.b, s.C1.a * alpha * 0.45f); }
                } catch { _spk.RemoveAt(i); }
            }
        }

        // Shotgun bead colours: white hot, yellow or orange
        static Color PixCol() {
            // About 15% white, 65% yellow and 20% orange.
            float r = UnityEngine.Random.value;
            if (r < 0.15f) return new Color(1.00f, 1.00f, 0.85f, 1f);   // white hot core
            if (r < 0.80f) return new Color(1.00f, 0.88f, 0.12f, 1f);   // yellow
            return new Color(1.00f, 0.62f, 0.08f, 1f);                   // orange
        }

        // Fast bullet beads + slower sparks that burn out on their own
        void Beads(Vector3 from, Vector3 fwd) {
            // Two bursts from the same point: BeadCountV2 fast beads at 12–34 m/s in a narrow cone
            // with gravity 6 and drag 3.2, and MuzzleSparks slower sparks at 3–10 m/s in a wider
            // cone with gravity 9 and drag 1.8. Both use Trail 0, so both draw as pixel squares.
            try {
                Material mat = PixelMat(); if (mat == null) return;
                float life = Mathf.Max(0.1f, PPixelSec.Value);
                float sz = Mathf.Max(0.2f, PPixelSize.Value);
                for (int i = 0, n = PBeads.Value; i < n; i++) {
                    Vector3 dir = (fwd + UnityEngine.Random.insideUnitSphere * 0.22f).normalized;
                    Spark(from + UnityEngine.Random.insideUnitSphere * 0.1f, dir * UnityEngine.Random.Range(12f, 34f),
                        life * UnityEngine.Random.Range(0.7f, 1.4f), UnityEngine.Random.Range(4f, 7f) * sz, 2.5f * sz,
                        PixCol(), new Color(1f, 0.45f, 0.05f, 1f), 6f, 3.2f, 0f, mat);   // light + air drag
                }
                float sparkLife = Mathf.Max(0.1f, PSparkSec.Value);
                for (int i = 0, n = PSparks.Value; i < n; i++) {
                    Vector3 dir = (fwd + UnityEngine.Random.insideUnitSphere * 0.7f).normalized;
                    Spark(from + UnityEngine.Random.insideUnitSphere * 0.08f, dir * UnityEngine.Random.Range(3f, 10f),
                        sparkLife * UnityEngine.Random.Range(0.8f, 1.6f), UnityEngine.Random.Range(3f, 5f) * sz, 2f * sz,
                        PixCol(), new Color(0.95f, 0.3f, 0.04f, 1f), 9f, 1.8f, 0f, mat);  // light + early drag
                }
            } catch { }
        }

        // Small hot sparks where each pellet hits a surface or body
        void ImpactSparks(Vector3 pos, Vector3 normal) {
            // Sprayed around the surface normal at 2–7 m/s, with heavier gravity (12) than the
            // muzzle sparks.
            int n = PImpactSparks.Value; if (n <= 0) return;
            Material mat = PixelMat(); if (mat == null) return;
            float life = Mathf.Max(0.1f, PPixelSec.Value);
            float sz = Mathf.Max(0.2f, PPixelSize.Value);
            for (int i = 0; i < n; i++) {
                Vector3 dir = (normal + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
                Spark(pos, dir * UnityEngine.Random.Range(2f, 7f), life * UnityEngine.Random.Range(0.6f, 1.2f),
                    UnityEngine.Random.Range(3f, 6f) * sz, 2f * sz,
                    PixCol(), new Color(0.9f, 0.3f, 0.04f, 1f), 12f, 2f, 0f, mat);   // light + early drag
            }
        }

        // Blood: dark red pixels bursting out where a pellet hit a monster or player
        void BloodFx(Vector3 pos, Vector3 back, Vector3 normal) {
            // Aimed mostly along the normal with some of the reversed pellet direction, slow
            // (1.2–4.5 m/s) and heavy (gravity 16), living 0.35–0.75 s whatever PixelSecondsV2
            // says.
            int n = PBlood.Value; if (n <= 0) return;
            Material mat = PixelMat(); if (mat == null) return;
            float sz = Mathf.Max(0.2f, PPixelSize.Value);
            for (int i = 0; i < n; i++) {
                Vector3 dir = (normal * 0.6f + back * 0.4f + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
                Spark(pos + normal * 0.03f, dir * UnityEngine.Random.Range(1.2f, 4.5f),
                    UnityEngine.Random.Range(0.35f, 0.75f), UnityEngine.Random.Range(3f, 5f) * sz, 2f * sz,
                    new Color(0.45f, 0.02f, 0.02f, 0.95f), new Color(0.22f, 0f, 0f, 0.8f), 16f, 1f, 0f, mat);
            }
        }

        // ---- on-shot feedback: camera shake and recoil ----
        // Camera shake: a quick decaying kick to the camera's local rotation. Applied after
        // the game's own updates each frame and undone next frame, so the game's view logic
        // never fights it.

        static void StartShake() { if (PShakeSec.Value > 0f) _shakeStart = Time.time; }
        /// <summary>
        /// The pitch kick is 85–120% of RecoilDegrees and the yaw up to ±35% of it, with no recoil
        /// while the no-cooldown switch is on. Example: 2.6 degrees gives 2.2–3.1 degrees up and at
        /// most 0.91 degrees sideways.
        /// </summary>
        static void StartRecoil() {
            if (_cNoCd || PRecoilDeg.Value <= 0f) return;
            _recPitch = PRecoilDeg.Value * UnityEngine.Random.Range(0.85f, 1.2f);
            _recYaw = PRecoilDeg.Value * 0.35f * UnityEngine.Random.Range(-1f, 1f);
        }

        static void UpdateShake() {
            try {
                var cam = Camera.main; if (cam == null) return;
                Transform ct = cam.transform;
                if (_shakeHave) {
                    // undo last frame's kick - but only if nothing changed the real rotation under us
                    if (Quaternion.Angle(ct.localRotation, _shakeSet) < 0.001f)
                        ct.localRotation = ct.localRotation * Quaternion.Inverse(_shakeApplied);
                    _shakeHave = false;
                }
                // camera recoil: the whole view kicks up and settles smoothly
                bool recoiling = _recPitch != 0f || _recYaw != 0f;
                if (recoiling) {
                    // Settling that does not depend on frame rate: rk = 1 − e^(−speed·dt).
                    // Example: speed 13 at 60 fps gives rk ≈ 0.195, so about 19.5% of the
                    // remaining kick goes each frame, and it snaps to 0 below 0.01 degrees.
                    float rk = 1f - Mathf.Exp(-Mathf.Max(1f, PRecoilBack.Value) * Mathf.Max(0.0001f, Time.deltaTime));
                    _recPitch = Mathf.Lerp(_recPitch, 0f, rk);
                    _recYaw = Mathf.Lerp(_recYaw, 0f, rk);
                    if (Mathf.Abs(_recPitch) < 0.01f && Mathf.Abs(_recYaw) < 0.01f) { _recPitch = 0f; _recYaw = 0f; recoiling = false; }
                }
                // decaying shake
                float dur = Mathf.Max(0.05f, PShakeSec.Value);
                // t falls from 1 at the shot to 0 after ShakeSeconds (floor 0.05 s) and is squared
                // below, so the shake strength decays quadratically.
                float t = 1f - (Time.time - _shakeStart) / dur;
                bool shaking = PShakeSec.Value > 0f && t > 0f;
                if (!shaking && !recoiling) return;
                Quaternion kick = Quaternion.identity;
                if (shaking) {
                    t *= t;
                    float d = PShakeDeg.Value * t;
                    kick = Quaternion.Euler(
                        -d * 0.8f * UnityEngine.Random.Range(0.4f, 1f),
                        UnityEngine.Random.Range(-d, d) * 0.6f,
                        UnityEngine.Random.Range(-d, d) * 0.5f);
                }
                // Recoil is combined on top of the shake, and the total is remembered so it can be
                // undone next frame.
                if (recoiling) kick = Quaternion.Euler(-_recPitch, _recYaw, 0f) * kick;
                _shakeApplied = kick;
                ct.localRotation = ct.localRotation * _shakeApplied;
                _shakeSet = ct.localRotation; _shakeHave = true;
            } catch { }
        }

        /// <summary>
        /// The head advances Speed·dt each frame, and the streak is the last Len metres behind it,
        /// clipped to the muzzle and the target. Once the head arrives, the streak fades over Len
        /// more metres of travel and is destroyed when its tail passes the target. Example: 30 m at
        /// 170 m/s with length 1.8 lasts about 0.19 s.
        /// </summary>
        static void UpdateBullets() {
            if (_buls.Count == 0) return;
            float dt = Time.deltaTime;
            for (int i = _buls.Count - 1; i >= 0; i--) {
                var b = _buls[i];
                try {
                    b.T += b.Speed * dt;
                    if (b.Go == null || b.T - b.Len >= b.Dist) { if (b.Go != null) UnityEngine.Object.Destroy(b.Go); _buls.RemoveAt(i); continue; }
                    // moving segment: tail clamped at the muzzle while flying
                    float head = Mathf.Min(b.T, b.Dist);
                    float tail = Mathf.Max(0f, b.T - b.Len);
                    b.Lr.SetPosition(0, b.A + b.Dir * tail);
                    b.Lr.SetPosition(1, b.A + b.Dir * head);
                    // full brightness in flight, fading once the head has arrived
                    float k = b.T > b.Dist ? Mathf.Clamp01(1f - (b.T - b.Dist) / Mathf.Max(0.3f, b.Len)) : 1f;
                    k = k * k * (3f - 2f * k);   // smooth falloff
                    b.Lr.startColor = new Color(1f, 0.97f, 0.75f, k);
                    b.Lr.endColor   = new Color(1f, 0.55f, 0.15f, k * 0.35f);
                } catch { _buls.RemoveAt(i); }
            }
        }
    }
}
