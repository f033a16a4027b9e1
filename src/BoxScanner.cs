/*
 * Keeps a list of the cosmetic boxes spawned in the current level and refreshes their state on a
 * timer. Update gates on a playable level and clears everything when the RoundDirector instance
 * changes. Every ScanInterval it reads the game's registry, and on deep passes it also sweeps the
 * scene for active CosmeticWorldObjects. Consider deduplicates by instance id into Boxes and byId.
 * Scan then drops gone entries, refreshes position, room and distance, and sorts nearest first.
 * Private game fields are read through FieldInfo handles that Awake resolves once; when a handle
 * is missing, the matching data falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CosmeticBoxScanner
{
    /// <summary>One tracked cosmetic box.</summary>
    public class BoxEntry
    {
        public int InstanceId;
        public int Number;
        public CosmeticWorldObject Box;
        public PhysGrabObject Grab;
        public RoomVolumeCheck RoomCheck;
        public SemiFunc.Rarity Rarity;
        public Vector3 Position;       // live physics centre
        public Vector3 SpawnPosition;  // where the level designer placed it
        public string Location = "?";
        public bool InTruck;
        public bool InExtraction;
        public bool Exploding;
        public bool FromRegistry;
        public float Distance;
        public float HeightDelta;      // box.y - player.y  (+ = box is above you)
        /// <summary>
        /// Set every frame the box is held, so WaypointHidden stays true for the whole hold and the
        /// countdown starts at release.
        /// </summary>
        public float LastTouched = -1f;   // Time.time of the most recent pick-up; -1 = never touched

        /// <summary>True while the box should not be offered up as a waypoint: it is currently held, or it was
        /// touched less than HideAfterTouchSeconds ago.</summary>
        public bool WaypointHidden
        {
            // With a duration of 120, a box last touched at Time.time 50 is hidden at 100 (50 <
            // 120) and shown again at 171 (121 is not < 120). A duration of 0 or a never-touched
            // box (-1) is never hidden.
            get
            {
                float duration = Plugin.HideAfterTouchSeconds.Value;
                return duration > 0f && LastTouched >= 0f && Time.time - LastTouched < duration;
            }
        }

        /// <summary>True while the game still counts this object as a spawned cosmetic box.</summary>
        public bool IsAlive => Box != null && Box.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Finds every cosmetic box the local game has spawned and keeps their exact state fresh.
    /// The registry (RoundDirector.cosmeticWorldObjects) is read first and a deep scene sweep backs it up to
    /// catch boxes other mods spawn behind the game's back.
    /// </summary>
    public class BoxScanner : MonoBehaviour
    {
        public static BoxScanner Instance;

        public readonly List<BoxEntry> Boxes = new List<BoxEntry>();
        /// <summary>
        /// Mirrors Boxes by instance id; every add and remove in Scan, Consider and Clear updates
        /// both collections together.
        /// </summary>
        private readonly Dictionary<int, BoxEntry> byId = new Dictionary<int, BoxEntry>();
        /// <summary>
        /// Ids met during the current Scan; step 3 uses it to tell which tracked boxes vanished
        /// from their source.
        /// </summary>
        private readonly HashSet<int> seenThisPass = new HashSet<int>();

        public bool InLevel;
        public int TargetAmount = -1;        // ValuableDirector's planned box count (-1 = unknown)
        public string LevelName = "";
        public int ScanVersion;              // bumps on every scan and clear
        public Vector3 PlayerPosition;

        private float scanTimer;
        private float deepScanTimer;
        private int nextNumber = 1;
        /// <summary>
        /// Compared with ReferenceEquals, so the check skips UnityEngine.Object's overloaded
        /// equality.
        /// </summary>
        private object lastRoundDirector;    // reference, no UnityEngine.Object overhead per frame

        // CosmeticWorldObject / ValuableDirector fields, resolved once via reflection
        private static FieldInfo fTargetAmount;
        private static FieldInfo fInExtraction;
        private static FieldInfo fExploding;
        private static FieldInfo fSpawnPosition;
        private static FieldInfo fRoomVolumeCheck;
        private static FieldInfo fPhysGrabObject;

        private void Awake()
        {
            Instance = this;
            fTargetAmount = typeof(ValuableDirector).GetField("cosmeticWorldObjectTargetAmount",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fInExtraction = typeof(CosmeticWorldObject).GetField("inExtraction", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fExploding = typeof(CosmeticWorldObject).GetField("exploding", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fSpawnPosition = typeof(CosmeticWorldObject).GetField("spawnPosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fRoomVolumeCheck = typeof(CosmeticWorldObject).GetField("roomVolumeCheck", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fPhysGrabObject = typeof(CosmeticWorldObject).GetField("physGrabObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Any handle can be null; every reader checks for null first, so a missing field only
            // costs that piece of data.
            if (fTargetAmount == null || fInExtraction == null || fRoomVolumeCheck == null)
                Plugin.Log.LogWarning("Some CosmeticWorldObject/ValuableDirector fields were not found - game version changed? Scanner still works with reduced info.");
        }

        private void Update()
        {
            try
            {
                if (!IsInPlayableLevel())
                {
                    // The clear only runs if there is something to reset, so idle frames in menus
                    // don't keep bumping ScanVersion.
                    if (InLevel || Boxes.Count > 0) Clear("left level");
                    InLevel = false;
                    return;
                }
                if (!ReferenceEquals(lastRoundDirector, RoundDirector.instance))
                {
                    // A different RoundDirector means a new level. Clear resets InLevel, which
                    // makes the next block re-read the level name and schedule an immediate deep
                    // scan.
                    Clear("new level");
                    lastRoundDirector = RoundDirector.instance;
                }
                if (!InLevel)
                {
                    InLevel = true;
                    LevelName = GetLevelName();
                    deepScanTimer = 0f;       // force an immediate full sweep
                    scanTimer = 0f;
                }

                // Runs before the scan so Refresh measures distances from this frame's player
                // position.
                UpdatePlayerPosition();
                UpdateTouches();

                // Unscaled time keeps scans going when the time scale is zero.
                scanTimer -= Time.unscaledDeltaTime;
                deepScanTimer -= Time.unscaledDeltaTime;
                if (scanTimer <= 0f)
                {
                    scanTimer = Plugin.ScanInterval.Value;
                    // The deep sweep piggybacks on a regular scan. With defaults of 0.25 and 3
                    // seconds, about every twelfth scan also sweeps the scene.
                    bool deep = deepScanTimer <= 0f;
                    if (deep) deepScanTimer = Plugin.DeepScanInterval.Value;
                    Scan(deep);
                }
            }
            catch (Exception e)
            {
                // Delays the next scan by about two seconds after a failure.
                scanTimer = 2f;
                Plugin.Log.LogError("Scanner error: " + e);
            }
        }

        public static bool IsInPlayableLevel()
        {
            if (RoundDirector.instance == null || LevelGenerator.Instance == null) return false;
            if (!LevelGenerator.Instance.Generated) return false;
            if (RunManager.instance == null || RunManager.instance.levelCurrent == null) return false;
            // Menus, lobby and shop are excluded even though a level object exists there.
            if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop()) return false;
            return true;
        }

        private static string GetLevelName()
        {
            Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null) return "";
            string raw = level.NarrativeName;
            // Falls back to the asset name when the level has no narrative name.
            if (string.IsNullOrEmpty(raw)) raw = level.name;
            return raw;
        }

        /// <summary>
        /// Prefers the avatar, then the controller, then the main camera. If none exist, the
        /// previous position is kept.
        /// </summary>
        private void UpdatePlayerPosition()
        {
            if (PlayerAvatar.instance != null)
            {
                PlayerPosition = PlayerAvatar.instance.transform.position;
                return;
            }
            if (PlayerController.instance != null)
            {
                PlayerPosition = PlayerController.instance.transform.position;
                return;
            }
            Camera cam = Camera.main;
            if (cam != null) PlayerPosition = cam.transform.position;
        }

        /// <summary>
        /// Records when each box is being held, so the waypoint stays hidden while it is held and for a while
        /// after it is let go.
        /// </summary>
        private void UpdateTouches()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            for (int i = 0; i < Boxes.Count; i++)
            {
                BoxEntry e = Boxes[i];
                PhysGrabObject grab = e.Grab;
                if (grab == null) continue;

                // Held either by the local grab flag or because the local avatar is among the
                // grabbers.
                bool held = grab.grabbedLocal
                            || (me != null && grab.playerGrabbing != null && ContainsPlayer(grab.playerGrabbing, me));
                if (!held) continue;

                // Logs only on the first frame of a new hold, because afterwards WaypointHidden is
                // already true.
                if (!e.WaypointHidden && Plugin.LogDetections.Value)
                    Plugin.Log.LogInfo($"Box #{e.Number} ({RarityName(e.Rarity)}) picked up: waypoint hidden for {Plugin.HideAfterTouchSeconds.Value:F0}s after release.");
                e.LastTouched = Time.time;
            }
        }

        private static bool ContainsPlayer(List<PhysGrabber> grabbers, PlayerAvatar me)
        {
            for (int i = 0; i < grabbers.Count; i++)
            {
                var g = grabbers[i];
                if (g != null && g.playerAvatar == me) return true;
            }
            return false;
        }

        /// <summary>
        /// Box numbers restart at 1, and ScanVersion rises so anything comparing it sees the list
        /// change.
        /// </summary>
        public void Clear(string reason)
        {
            if (Boxes.Count > 0 && Plugin.LogDetections.Value)
                Plugin.Log.LogInfo($"Clearing {Boxes.Count} box(es): {reason}");
            Boxes.Clear();
            byId.Clear();
            nextNumber = 1;
            TargetAmount = -1;
            LevelName = "";
            InLevel = false;
            ScanVersion++;
        }

        private void Scan(bool deep)
        {
            seenThisPass.Clear();
            bool changed = false;

            // 1) Authoritative list the game keeps: RoundDirector.cosmeticWorldObjects
            List<CosmeticWorldObject> registry = RoundDirector.instance.cosmeticWorldObjects;
            // Registry boxes count as seen on every scan, deep or not.
            if (registry != null)
            {
                for (int i = 0; i < registry.Count; i++)
                    changed |= Consider(registry[i], true);
            }

            // 2) Deep sweep for boxes spawned by other mods (not in the game's registry)
            if (deep)
            {
                CosmeticWorldObject[] all = UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                    changed |= Consider(all[i], false);
            }

            // 3) Drop gone boxes (extracted/destroyed -> despawned and removed from the registry)
            for (int i = Boxes.Count - 1; i >= 0; i--)
            {
                BoxEntry e = Boxes[i];
                // A registry box missing from this pass is dropped on any scan. A box found only
                // by the sweep can only be confirmed on deep passes, so on other passes it is
                // dropped only when it is no longer alive.
                bool gone = !e.IsAlive || (!seenThisPass.Contains(e.InstanceId) && (deep || e.FromRegistry));
                if (gone)
                {
                    if (Plugin.LogDetections.Value)
                        Plugin.Log.LogInfo($"Box #{e.Number} ({RarityName(e.Rarity)}) gone (extracted/destroyed).");
                    // Iterating backwards keeps the remaining indices valid after RemoveAt.
                    Boxes.RemoveAt(i);
                    byId.Remove(e.InstanceId);
                    changed = true;
                }
            }

            // 4) Refresh positions + rooms
            for (int i = 0; i < Boxes.Count; i++)
                Refresh(Boxes[i]);

            // 5) Game's planned count
            if (ValuableDirector.instance != null && fTargetAmount != null)
            {
                // Reads the planned count as an int; a change to it alone is enough to make the
                // scan log.
                int target = (int)fTargetAmount.GetValue(ValuableDirector.instance);
                if (target != TargetAmount)
                {
                    TargetAmount = target;
                    changed = true;
                }
            }

            // Sorted after Refresh so the order uses this scan's distances; index 0 is the nearest
            // box.
            Boxes.Sort(CompareByDistance);
            if (changed && Plugin.LogDetections.Value)
                Plugin.Log.LogInfo($"Scan [{LevelName}]: {Boxes.Count} box(es) tracked, game reports {TargetAmount} spawned.");
            ScanVersion++;
        }

        private static int CompareByDistance(BoxEntry a, BoxEntry b) => a.Distance.CompareTo(b.Distance);

        private bool Consider(CosmeticWorldObject cwo, bool fromRegistry)
        {
            if (cwo == null) return false;
            // Inactive boxes are not marked seen, so an existing entry for one is dropped in step
            // 3.
            if (!cwo.gameObject.activeInHierarchy) return false;

            int id = cwo.GetInstanceID();
            seenThisPass.Add(id);

            if (byId.TryGetValue(id, out BoxEntry existing))
            {
                // A box first found by the sweep and later seen in the registry is upgraded to
                // FromRegistry. The flag is never cleared, so from then on the box is dropped as
                // soon as the registry stops listing it.
                if (fromRegistry) existing.FromRegistry = true;
                return false;
            }

            BoxEntry e = new BoxEntry
            {
                InstanceId = id,
                Number = nextNumber++,
                Box = cwo,
                FromRegistry = fromRegistry,
                Rarity = cwo.rarity,
            };
            // The reflected field is tried first; the component lookup covers a missing handle or
            // a null value.
            e.Grab = fPhysGrabObject != null ? fPhysGrabObject.GetValue(cwo) as PhysGrabObject : null;
            if (e.Grab == null) e.Grab = cwo.GetComponent<PhysGrabObject>();

            e.RoomCheck = fRoomVolumeCheck != null ? fRoomVolumeCheck.GetValue(cwo) as RoomVolumeCheck : null;
            if (e.RoomCheck == null) e.RoomCheck = cwo.GetComponent<RoomVolumeCheck>();

            // Without the field, the position at detection time stands in for the spawn point.
            e.SpawnPosition = fSpawnPosition != null ? (Vector3)fSpawnPosition.GetValue(cwo) : cwo.transform.position;

            // Refreshed before the log line so the detection message shows a real position and
            // location.
            Refresh(e);
            Boxes.Add(e);
            byId[id] = e;

            if (Plugin.LogDetections.Value)
                Plugin.Log.LogInfo($"DETECTED #{e.Number} rarity={RarityName(e.Rarity)} pos=({e.Position.x:F2}, {e.Position.y:F2}, {e.Position.z:F2}) location=\"{e.Location}\" level=\"{LevelName}\" source={(fromRegistry ? "registry" : "scene-sweep")} object=\"{cwo.gameObject.name}\" id={id}");
            return true;
        }

        private void Refresh(BoxEntry e)
        {
            if (e.Box == null) return;

            // Live centre
            Vector3 p;
            // A zero centerPoint is treated as unset, falling back to the rigidbody's centre of
            // mass and then to the transform.
            if (e.Grab != null && e.Grab.centerPoint != Vector3.zero) p = e.Grab.centerPoint;
            else if (e.Grab != null && e.Grab.rb != null) p = e.Grab.rb.worldCenterOfMass;
            else p = e.Box.transform.position;
            e.Position = p;

            e.Rarity = e.Box.rarity;
            e.InExtraction = fInExtraction != null && (bool)fInExtraction.GetValue(e.Box);
            e.Exploding = fExploding != null && (bool)fExploding.GetValue(e.Box);

            // Distance is straight-line in 3D, so a box one floor up counts as close; HeightDelta
            // carries the vertical part.
            Vector3 d = p - PlayerPosition;
            e.Distance = d.magnitude;
            e.HeightDelta = d.y;
            e.Location = ResolveLocation(e);
        }

        /// <summary>"Truck", "Extraction point" or the module name the game reports for the box's room.</summary>
        private static string ResolveLocation(BoxEntry e)
        {
            // Reset on every call so a box carried out of the truck loses the flag.
            e.InTruck = false;
            RoomVolumeCheck rv = e.RoomCheck;
            if (rv != null)
            {
                List<RoomVolume> rooms = rv.CurrentRooms;
                if (rooms != null)
                {
                    for (int i = 0; i < rooms.Count; i++)
                    {
                        RoomVolume rm = rooms[i];
                        if (rm == null) continue;
                        // The first non-null room in the list decides the result. Within that
                        // room, truck wins over extraction, which wins over a named module.
                        if (rm.Truck) { e.InTruck = true; return "Truck"; }
                        if (rm.Extraction) return "Extraction point";
                        if (rm.Module != null) return PrettyModule(SemiFunc.ModuleNameGet(rm.Module.transform));
                    }
                }
            }
            // Without a room match, the module is looked up by position; any exception from that
            // lookup becomes "Unknown area".
            try { return PrettyModule(SemiFunc.ModuleNameGet(e.Position)); }
            catch { return "Unknown area"; }
        }

        /// <summary>
        /// Static and never cleared, so names stay cached across levels, one entry per distinct raw
        /// string.
        /// </summary>
        static readonly Dictionary<string, string> prettyCache = new Dictionary<string, string>();

        public static string PrettyModule(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Unknown area";
            if (prettyCache.TryGetValue(raw, out string cached)) return cached;

            string p = raw.Replace("(Clone)", "").Trim();
            string[] parts = p.Split(new[] { " - " }, StringSplitOptions.None);
            // For "Module - Hall - Big (Clone)": removing "(Clone)" and trimming gives "Module -
            // Hall - Big", the split gives three parts, and the result is the last part, "Big".
            // Names not starting with "Module" keep their full cleaned text.
            if (parts.Length >= 2 && parts[0].Trim() == "Module") p = parts[parts.Length - 1].Trim();
            if (p.Length == 0 || p == "no module") p = "Unknown area";

            prettyCache[raw] = p;
            return p;
        }

        /// <summary>
        /// Returns null for ids that are not tracked, including boxes removed on the last scan.
        /// </summary>
        public BoxEntry FindById(int id) => byId.TryGetValue(id, out BoxEntry e) ? e : null;

        public static string RarityName(SemiFunc.Rarity r)
        {
            switch (r)
            {
                case SemiFunc.Rarity.Common: return "Common";
                case SemiFunc.Rarity.Uncommon: return "Uncommon";
                case SemiFunc.Rarity.Rare: return "Rare";
                case SemiFunc.Rarity.UltraRare: return "Ultra Rare";
                // Other values fall back to the enum name; only UltraRare gains a space.
                default: return r.ToString();
            }
        }

        public static Color RarityColor(SemiFunc.Rarity r)
        {
            switch (r)
            {
                // Each known rarity maps to a fixed opaque colour, and any other value maps to
                // white.
                case SemiFunc.Rarity.Common: return new Color32(0x00, 0xFF, 0x02, 0xFF);
                case SemiFunc.Rarity.Uncommon: return new Color32(0x00, 0xC3, 0xFF, 0xFF);
                case SemiFunc.Rarity.Rare: return new Color32(0xFF, 0x6E, 0xF4, 0xFF);
                case SemiFunc.Rarity.UltraRare: return new Color32(0xFF, 0xC7, 0x00, 0xFF);
                default: return Color.white;
            }
        }
    }
}
