// Stand-in for the game's executable: starts the mod loader, builds the scene and runs one frame
// per typed command (the game's input, then the mods' OnUpdate, OnLateUpdate and OnGUI). It is
// the start of every run: `dotnet run --project stubs/Game` reads commands from standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace Il2Cpp {
    /// <summary>
    /// Reads commands from standard input, one per line, and turns each into simulated frames until
    /// `quit` or the end of input. A frame advances Time, applies any scripted input, calls the
    /// loader's OnUpdate, OnLateUpdate and OnGUI hooks in that order, then ends the input frame.
    /// Text after `#` is dropped and blank lines are skipped. `wait` runs one frame per sixtieth of
    /// a second, and always at least one. `click` sets GUI.Click for a single frame and reports the
    /// name if nothing took the click. `status` runs a frame and then prints the scene's state.
    /// </summary>
    public class Game {
        public Scene Scene { get; set; }

        public Game() {
            Loader.LoadMods();
            Scene = Scene.Build();
        }

        public static void Main() {
            var game = new Game();
            string line;
            while ((line = Console.ReadLine()) != null && game.Run(line)) { }
        }

        // One command; false when the game is to end.
        public bool Run(string line) {
            int hash = line.IndexOf('#');
            line = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (line.Length == 0) return true;
            Console.WriteLine("> " + line);
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd) {
                case "quit": return false;
                case "wait":
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float secs)) { Console.WriteLine("[game] wait <seconds>"); return true; }
                    for (int i = 0, n = Math.Max(1, (int)Math.Ceiling(secs * 60f)); i < n; i++) Frame(null);
                    return true;
                case "click":
                    GUI.Click = arg;
                    Frame(null);
                    if (GUI.Click != null) Console.WriteLine("[game] nothing to click named '" + arg + "'.");
                    GUI.Click = null;
                    return true;
                case "status":
                    Frame(null);
                    Status();
                    return true;
                default:
                    Frame(() => Input(cmd, arg));
                    return true;
            }
        }

        void Frame(Action input) {
            Time.Step();
            input?.Invoke();
            Loader.OnUpdate();
            Loader.OnLateUpdate();
            GUI.Drawn.Clear();
            Loader.OnGUI();
            UnityEngine.Input.EndFrame();
        }

        void Input(string cmd, string arg) {
            var s = Scene;
            switch (cmd) {
                case "equip": s.Gun.local_OnEquip(); break;
                case "unequip": s.Gun.IsEquipped = false; break;
                case "aim": Aim(arg); break;
                case "fire":
                    if (!s.Gun.IsEquipped) Console.WriteLine("[game] no gun in hand.");
                    else if (InstanceFinder.IsServerStarted) s.Gun.OnEquipmentUsed();
                    else s.Gun.echo_TryShoot();
                    break;
                case "key":
                    if (Enum.TryParse(arg, true, out KeyCode key)) UnityEngine.Input.Press(key);
                    else Console.WriteLine("[game] no key " + arg + " (R, U, F3, F9).");
                    break;
                case "shop":
                    s.Deck.OpenShop();
                    Console.WriteLine("[game] shop: " + string.Join(", ", s.Deck._uiShopItems.Select(r => r.ItemData.itemName + " " + r.ItemData.itemCost)));
                    break;
                case "buy":
                    s.Deck.OpenShop();
                    var row = s.Deck._uiShopItems.FirstOrDefault(r => string.Equals(r.ItemData.itemName, arg, StringComparison.OrdinalIgnoreCase));
                    if (row == null) { Console.WriteLine("[game] the shop has no '" + arg + "'."); break; }
                    row.OnLeftClick();
                    row.GetComponentsInChildren<FFShopBuyBtn>(true).First().OnLeftClick();
                    break;
                case "load": s.Manager.OnLoadGame(arg); break;
                case "save": s.Manager.OnSaveGame(arg); break;
                case "newgame": s.Manager.NewGame(); break;
                case "die": s.You.Condition.hp = 0f; s.You.OnDeath(); break;
                case "kill":
                    var m = Find.All<FFAICore>().FirstOrDefault(a => a.name == arg);
                    if (m == null) Console.WriteLine("[game] no monster " + arg + ".");
                    else m.Condition.hp = 0f;
                    break;
                case "remote-fire": s.FriendGun.obr_TryShoot(); break;
                case "host": InstanceFinder.IsServerStarted = true; break;
                case "client": InstanceFinder.IsServerStarted = false; break;
                default: Console.WriteLine("[game] unknown command '" + cmd + "'."); break;
            }
        }

        // aim the camera at a named object (at its first collider) or at a point
        void Aim(string arg) {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Vector3 target;
            if (p.Length == 3 && p.All(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                target = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
            else {
                var go = GameObject.Find(arg);
                if (go == null) { Console.WriteLine("[game] nothing named '" + arg + "' to aim at."); return; }
                var col = go.GetComponentsInChildren<Collider>(false).FirstOrDefault();
                target = (col != null ? col.transform : go.transform).position;
            }
            var cam = Camera.main.transform;
            cam.rotation = Quaternion.LookRotation(target - cam.position);
        }

        static string Plain(string rich) => Regex.Replace(rich, "<[^>]+>", "").Replace("\n", " / ");

        void Status() {
            Console.WriteLine("time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s, " + (InstanceFinder.IsServerStarted ? "host" : "client"));
            foreach (var p in Find.All<FFPlayer>())
                Console.WriteLine("  " + p.name + ": hp " + p.Condition.hp.ToString("0.#", CultureInfo.InvariantCulture)
                    + (p.Bleeding ? ", bleeding" : "") + (p.Downed ? ", downed" : "") + (p.Condition.IsDead ? ", dead" : ""));
            foreach (var a in Find.All<FFAICore>())
                Console.WriteLine("  " + a.name + ": hp " + a.Condition.hp.ToString("0.#", CultureInfo.InvariantCulture)
                    + (Time.time < a.StunnedUntil ? ", stunned" : "") + (a.IsDead ? ", dead" : ""));
            Console.WriteLine("money " + Scene.You.money);
            Console.WriteLine("canvas: " + string.Join(" | ", Find.All<TMP_Text>().Where(t => t.text.Length > 0).Select(t => t.name + ": " + Plain(t.text))));
            Console.WriteLine("gui: " + (GUI.Drawn.Count == 0 ? "(nothing)" : string.Join(" | ", GUI.Drawn)));
            Console.WriteLine("playing: " + string.Join(", ", Find.All<AudioSource>().Where(a => a.isPlaying)
                .Select(a => "'" + a.clip.name + "' on " + (a.transform.parent != null ? a.transform.parent.name : a.name) + " (volume " + a.volume.ToString("0.00", CultureInfo.InvariantCulture) + ")")));
            Console.WriteLine("loose items: " + string.Join(", ", Find.All<FairyItem>().Select(i => i.name)));
            var fx = UnityEngine.Object.All.OfType<GameObject>().Where(g => !g.Destroyed && g.activeInHierarchy && g.transform.parent == null
                && (g.GetComponentsInChildren<LineRenderer>(false).Length > 0 || g.GetComponentsInChildren<Light>(false).Length > 0
                    || g.GetComponentsInChildren<UL_FastLight>(false).Length > 0 || g.GetComponentsInChildren<ParticleSystem>(false).Length > 0));
            Console.WriteLine("effects: " + string.Join(", ", fx.GroupBy(g => g.name).Select(g => g.Key + " x" + g.Count())));
            Console.WriteLine("cursor: " + (Cursor.lockState == CursorLockMode.Locked ? "locked" : "free") + ", " + (Cursor.visible ? "visible" : "hidden"));
        }
    }
}
