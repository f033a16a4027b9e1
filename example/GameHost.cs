using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CosmeticBoxScanner.Example
{
    /// <summary>
    /// Does the host's part for the plug-in: as the mod loader it adds Plugin to a kept GameObject, and as
    /// the game it builds the world that the script's commands describe, one line at a time, running a
    /// frame of the engine stand-in after each.
    /// </summary>
    public class GameHost
    {
        const float FrameSeconds = 1f / 30f;
        /// <summary>
        /// The camera sits this far above the player, so a box placed at y 1.6 is level with the
        /// eye.
        /// </summary>
        const float EyeHeight = 1.6f;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        readonly RunManager run;
        /// <summary>
        /// Every box spawned on this level, registered or not, in spawn order; script number n is
        /// index n - 1. destroy does not remove entries, so later boxes keep their numbers.
        /// </summary>
        readonly List<CosmeticWorldObject> boxes = new List<CosmeticWorldObject>();
        /// <summary>
        /// Room volumes keyed by the room text from the script, so boxes naming the same room share
        /// one volume; emptied on each load.
        /// </summary>
        readonly Dictionary<string, RoomVolume> rooms = new Dictionary<string, RoomVolume>();
        PlayerAvatar player;
        PhysGrabber grabber;
        Camera eye;
        MenuPage page;

        public GameHost()
        {
            // GameObject.live is static, so objects left by an earlier host in the same process
            // are cleared here first.
            EngineLoop.Restart();
            var loader = new GameObject("BepInEx_Manager");
            // Kept on load, so LoadScene in Load leaves the plug-in's object alive.
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();

            var runObject = new GameObject("Run Manager");
            Object.DontDestroyOnLoad(runObject);
            run = runObject.AddComponent<RunManager>();
            // SemiFunc compares levels by reference, so the main menu is the current level until a
            // level, lobby or shop command replaces it.
            run.levelMainMenu = new Level { name = "Level - Main Menu" };
            run.levelLobby = new Level { name = "Level - Lobby" };
            run.levelShop = new Level { name = "Level - Shop" };
            run.levelCurrent = run.levelMainMenu;
        }

        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            // Text after '#' is ignored, and runs of spaces count as one separator, so a blank or
            // comment-only line does nothing and runs no frame.
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            // Only these commands work before a level has made the player; any other command would
            // reach the null player, camera or box list.
            if (player == null && !new[] { "screen", "level", "lobby", "shop", "key", "wait", "draw" }.Contains(w[0]))
                throw new InvalidOperationException($"'{w[0]}' needs a level: load one first");
            switch (w[0])
            {
                case "screen": Screen.SetResolution(Int(w, 1), Int(w, 2), true); break;
                case "level":
                    // "level 3 Manor House" gives target 3, name "Level - Manor House" and
                    // NarrativeName "Manor House". Each command makes a new Level, so repeating a
                    // name still gives a different level.
                    Load(new Level { name = "Level - " + Rest(w, 2), NarrativeName = Rest(w, 2) }, Int(w, 1));
                    break;
                case "lobby": Load(run.levelLobby, 0); break;
                case "shop": Load(run.levelShop, 0); break;
                case "player":
                    player.transform.position = Vec(w, 1);
                    eye.transform.position = Vec(w, 1) + new Vector3(0f, EyeHeight, 0f);
                    break;
                case "look": eye.transform.yaw = Float(w, 1); break;
                // box also registers with RoundDirector; modbox only spawns, so it is absent from
                // that list.
                case "box": RoundDirector.instance.cosmeticWorldObjects.Add(Spawn(w)); break;
                case "modbox": Spawn(w); break;
                case "move":
                    var moved = Box(w);
                    moved.transform.position = Vec(w, 2);
                    // The room words start after the three coordinates, as in Spawn.
                    PlaceIn(moved.GetComponent<RoomVolumeCheck>(), w, 5);
                    break;
                case "grab":
                case "release":
                    var grab = Box(w).GetComponent<PhysGrabObject>();
                    grab.grabbedLocal = w[0] == "grab";
                    // Removing before adding keeps the grabber in the list at most once, however
                    // often grab is repeated.
                    grab.playerGrabbing.Remove(grabber);
                    if (grab.grabbedLocal) grab.playerGrabbing.Add(grabber);
                    break;
                case "flag":
                    // Flags can only be set here; no command clears them.
                    if (Word(w, 2) == "extraction") Box(w).inExtraction = true;
                    else if (Word(w, 2) == "exploding") Box(w).exploding = true;
                    else throw new ArgumentException("flag takes extraction or exploding");
                    break;
                case "destroy":
                    var gone = Box(w);
                    RoundDirector.instance.cosmeticWorldObjects.Remove(gone);
                    Object.Destroy(gone.gameObject);
                    break;
                case "key": Keyboard.current.Press(Parse<Key>(w, 1)); break;
                case "wait":
                    // wait 0.5 runs RoundToInt(0.5 / (1/30)) = 15 frames and returns, so it adds
                    // no extra frame; a wait under half a frame runs none.
                    for (int i = Mathf.RoundToInt(Float(w, 1) / FrameSeconds); i > 0; i--) EngineLoop.Frame(FrameSeconds);
                    return;
                case "chat": ChatManager.instance.chatActive = Open(w); break;
                case "menu":
                    // The page is not kept on load, so a level load destroys it; page then
                    // compares equal to null and the next menu command makes a new one. close only
                    // deactivates it and still sets it as the current page.
                    if (page == null) page = new GameObject("Menu Page").AddComponent<MenuPage>();
                    page.gameObject.SetActive(Open(w));
                    MenuManager.instance.currentMenuPage = page;
                    break;
                case "state": GameDirector.instance.currentState = Parse<GameDirector.gameState>(w, 1); break;
                // No frame runs, so draw prints what the previous frame recorded.
                case "draw": Draw(); return;
                default: throw new ArgumentException($"unknown command '{w[0]}'");
            }
            EngineLoop.Frame(FrameSeconds);
        }

        /// <summary>A scene load, then the level's directors, the player and the main camera at its eye.</summary>
        void Load(Level level, int target)
        {
            // Destroys every root object not kept, including the previous level's directors,
            // player, camera and menu page.
            EngineLoop.LoadScene();
            boxes.Clear();
            rooms.Clear();
            run.levelCurrent = level;
            // Each component's Awake sets its static instance, so the plug-in finds these through
            // the singletons.
            Add<RoundDirector>();
            Add<LevelGenerator>().Generated = true;
            Add<ValuableDirector>().cosmeticWorldObjectTargetAmount = target;
            Add<GameDirector>().currentState = GameDirector.gameState.Play;
            Add<MenuManager>();
            Add<ChatManager>();
            // The box sprite's prefab, kept out of the scene as prefabs are; its art is a blank placeholder.
            var prefab = new GameObject("Cosmetic World Object UI Element");
            // Inactive, so FindObjectsByType calls that exclude inactive objects skip it and its
            // Icon child, whose activeInHierarchy follows the parent.
            prefab.SetActive(false);
            var icon = new GameObject("Icon");
            icon.transform.SetParent(prefab.transform);
            icon.AddComponent<RawImage>().texture = Texture2D.Filled(64, Color.white, "cosmetic box placeholder");
            Add<CosmeticWorldObjectUI>().elementPrefab = prefab;
            player = Add<PlayerAvatar>();
            grabber = player.gameObject.AddComponent<PhysGrabber>();
            grabber.playerAvatar = player;
            eye = Add<Camera>();
            eye.transform.position = new Vector3(0f, EyeHeight, 0f);
        }

        static T Add<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        CosmeticWorldObject Spawn(string[] w)
        {
            var go = new GameObject($"Cosmetic World Object {boxes.Count + 1}");
            // Order matters: the position is set before CosmeticWorldObject's Awake records
            // spawnPosition, Rigidbody comes before PhysGrabObject whose Awake fetches it, and
            // RoomVolumeCheck and PhysGrabObject come before CosmeticWorldObject, whose Awake
            // looks both up.
            go.transform.position = Vec(w, 2);
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            PlaceIn(go.AddComponent<RoomVolumeCheck>(), w, 5);
            var box = go.AddComponent<CosmeticWorldObject>();
            // Parsed ignoring case, so "rare" works; the word must match a member such as
            // UltraRare.
            box.rarity = Parse<SemiFunc.Rarity>(w, 1);
            boxes.Add(box);
            return box;
        }

        /// <summary>Puts the box in the room the rest of the line names (made where the box is, if new), or in none.</summary>
        void PlaceIn(RoomVolumeCheck check, string[] w, int from)
        {
            // Cleared first, so a move without room words leaves the box in no room.
            check.CurrentRooms.Clear();
            string room = Rest(w, from);
            if (room.Length == 0) return;
            // A room is made at the position of the first box naming it and reused, unmoved, for
            // later ones. truck and extraction get fixed names and flags; any other room also gets
            // a Module, which SemiFunc.ModuleNameGet(Vector3) searches for.
            if (!rooms.TryGetValue(room, out var volume))
            {
                var go = new GameObject(room == "truck" ? "Truck" : room == "extraction" ? "Extraction Point" : room);
                go.transform.position = check.transform.position;
                volume = go.AddComponent<RoomVolume>();
                volume.Truck = room == "truck";
                volume.Extraction = room == "extraction";
                if (!volume.Truck && !volume.Extraction) volume.Module = go.AddComponent<Module>();
                rooms[room] = volume;
            }
            check.CurrentRooms.Add(volume);
        }

        /// <summary>Prints the labels and textures that the GUI recorded in the last frame.</summary>
        static void Draw()
        {
            Console.WriteLine($"--- overlay ({GUI.Recorded.Count} items, screen {Screen.width}x{Screen.height})");
            foreach (var d in GUI.Recorded)
            {
                string where = string.Format(Invariant, "at ({0:F0}, {1:F0}) size {2:F0}x{3:F0} colour {4}", d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, Hex(d.Color));
                // Newlines are escaped so each recorded item prints on one line.
                if (d.Text != null) Console.WriteLine($"label \"{d.Text.Replace("\n", "\\n")}\" {where}");
                else Console.WriteLine($"texture {(d.Texture.name.Length > 0 ? d.Texture.name : "unnamed")} {d.Texture.width}x{d.Texture.height} {where}" +
                    (Mathf.Abs(d.Rotation) > 0.5f ? string.Format(Invariant, " rotated {0:F0} deg", d.Rotation) : ""));
            }
        }

        /// <summary>
        /// Each RGBA channel is clamped to 0..1 and scaled to 0..255; white gives #FFFFFFFF, and
        /// 0.5 gives 127.5, which rounds to even 128, "80".
        /// </summary>
        static string Hex(Color c) =>
            "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp(v, 0f, 1f) * 255f).ToString("X2")));

        CosmeticWorldObject Box(string[] w)
        {
            int n = Int(w, 1);
            // Script numbers are 1-based: with two boxes, 1 and 2 are valid and 0 or 3 throw.
            if (n < 1 || n > boxes.Count) throw new ArgumentException($"no box {n}: {boxes.Count} spawned on this level");
            return boxes[n - 1];
        }

        /// <summary>
        /// "open" gives true, "close" false, and any other word throws.
        /// </summary>
        static bool Open(string[] w) => Word(w, 1) == "open" || (Word(w, 1) == "close" ? false : throw new ArgumentException($"'{w[0]}' takes open or close"));
        static string Word(string[] w, int i) => i < w.Length ? w[i] : throw new ArgumentException($"'{w[0]}' needs more words");
        /// <summary>
        /// Gives "" when the line has no words from that index on, and rejoins the rest with single
        /// spaces.
        /// </summary>
        static string Rest(string[] w, int from) => from < w.Length ? string.Join(" ", w, from, w.Length - from) : "";
        /// <summary>
        /// Invariant culture, so "0.5" parses the same on any machine locale.
        /// </summary>
        static int Int(string[] w, int i) => int.Parse(Word(w, i), Invariant);
        static float Float(string[] w, int i) => float.Parse(Word(w, i), Invariant);
        static Vector3 Vec(string[] w, int i) => new Vector3(Float(w, i), Float(w, i + 1), Float(w, i + 2));
        static T Parse<T>(string[] w, int i) where T : struct => Enum.Parse<T>(Word(w, i), true);
    }
}
