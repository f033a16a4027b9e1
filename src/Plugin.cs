/*
 * Acts as the BepInEx entry point: binds all user settings into static ConfigEntry fields, then
 * starts the scanner and its UI. The scanner reads its intervals, hide duration and logging switch
 * from these fields on every use, so changes to the values take effect while a level is running.
 * Awake first assigns Log, then binds settings, and only then creates a hidden GameObject kept
 * across scene loads that hosts BoxScanner and ScannerUI. That order matters because BoxScanner's
 * Awake runs inside AddComponent and may already log a warning through Log.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CosmeticBoxScanner
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "CosmeticBoxScanner";
        public const string PluginName = "Cosmetic Box Scanner";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Shared logger for both components; it is null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        // Keys
        public static ConfigEntry<Key> KeyTogglePanel;
        public static ConfigEntry<Key> KeyNext;
        public static ConfigEntry<Key> KeyPrev;
        public static ConfigEntry<Key> KeyToggleMarkers;
        public static ConfigEntry<Key> KeyClearTarget;

        // Display
        public static ConfigEntry<PanelStyle> DefaultPanel;
        public static ConfigEntry<bool> ShowWorldMarkers;
        public static ConfigEntry<bool> ShowCoordinates;
        public static ConfigEntry<float> PanelX;
        public static ConfigEntry<float> PanelY;
        public static ConfigEntry<int> MaxRows;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<bool> AutoTrackNearest;

        // Scanning
        public static ConfigEntry<float> HideAfterTouchSeconds;
        public static ConfigEntry<float> ScanInterval;
        public static ConfigEntry<float> DeepScanInterval;
        public static ConfigEntry<bool> LogDetections;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Keys use the Input System's Key enum; the defaults are F6 to F10, matching the
            // loaded message below.
            KeyTogglePanel = Config.Bind("Keys", "TogglePanel", Key.F6, "Cycle the panel: icons + counts -> detailed list -> hidden.");
            KeyPrev = Config.Bind("Keys", "SelectPrevious", Key.F7, "Track the previous box in the list.");
            KeyNext = Config.Bind("Keys", "SelectNext", Key.F8, "Track the next box in the list.");
            KeyToggleMarkers = Config.Bind("Keys", "ToggleWorldMarkers", Key.F9, "Show/hide on-screen markers for every box.");
            KeyClearTarget = Config.Bind("Keys", "ClearTarget", Key.F10, "Stop tracking the selected box.");

            DefaultPanel = Config.Bind("Display", "DefaultPanel", PanelStyle.Icons,
                "Panel shown when a level starts: Icons (box icon + count per rarity), Detailed (full list with room/coordinates) or Hidden. F6 cycles at runtime.");
            ShowWorldMarkers = Config.Bind("Display", "ShowWorldMarkers", true, "Draw a small marker over every detected box (visible through walls).");
            ShowCoordinates = Config.Bind("Display", "ShowCoordinates", true, "Show X/Y/Z coordinates in the panel.");
            // Ranged entries give BepInEx an acceptable range, so stored values outside it are not
            // used as is.
            PanelX = Config.Bind("Display", "PanelX", 0.985f, new ConfigDescription("Horizontal anchor of the panel's right edge (0 = left, 1 = right of screen).", new AcceptableValueRange<float>(0f, 1f)));
            PanelY = Config.Bind("Display", "PanelY", 0.30f, new ConfigDescription("Vertical position of the panel's top edge (0 = top, 1 = bottom).", new AcceptableValueRange<float>(0f, 1f)));
            MaxRows = Config.Bind("Display", "MaxRows", 8, new ConfigDescription("Maximum boxes listed in the panel.", new AcceptableValueRange<int>(1, 30)));
            UiScale = Config.Bind("Display", "UiScale", 1f, new ConfigDescription("Extra UI scale on top of automatic resolution scaling.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            AutoTrackNearest = Config.Bind("Display", "AutoTrackNearest", true,
                "Automatically track the nearest box when nothing is selected (e.g. after the tracked box is extracted).");
            // Read live by BoxEntry.WaypointHidden, so changing it affects boxes that are already
            // hidden.
            HideAfterTouchSeconds = Config.Bind("Display", "HideAfterTouchSeconds", 120f,
                new ConfigDescription("When you pick up a box, its waypoint is hidden while you hold it and for this many seconds after you let go. It comes back if you don't touch the box again in that time. 0 = never hide.",
                    new AcceptableValueRange<float>(0f, 1800f)));

            // The lower bound of 0.05 s keeps the registry scan from running on every frame at
            // high frame rates.
            ScanInterval = Config.Bind("Scanning", "ScanInterval", 0.25f, new ConfigDescription("Seconds between refreshes of the box registry (positions, rooms, distances).", new AcceptableValueRange<float>(0.05f, 5f)));
            DeepScanInterval = Config.Bind("Scanning", "DeepScanInterval", 3f, new ConfigDescription("Seconds between full scene sweeps that catch boxes not in the game's registry (e.g. spawned by other mods).", new AcceptableValueRange<float>(0.5f, 60f)));
            LogDetections = Config.Bind("Scanning", "LogDetections", true, "Write every newly detected box (rarity, coordinates, room) to the BepInEx log.");

            // The GUID also serves as the host object's name.
            var host = new GameObject(PluginGuid);
            // Hidden from the hierarchy and never saved. Together with DontDestroyOnLoad, this
            // keeps one scanner alive for the whole session, and BoxScanner clears its own state
            // between levels.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<BoxScanner>();
            host.AddComponent<ScannerUI>();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded. F6 panel, F7/F8 select, F9 markers, F10 clear.");
        }
    }
}
