/*
 * Draws an IMGUI overlay for tracking cosmetic boxes and turns keyboard input into a selected
 * target, reading the box list that BoxScanner.Instance keeps. Update runs each frame: it resets
 * state outside a level, reads hotkeys, drops a stale selection and, when allowed, auto-locks the
 * first box in list order that isn't WaypointHidden. OnGUI then draws only on Repaint and only
 * when HideReason returns null: world stars, the selected box's star or an edge arrow, and either
 * the icon bar or the detailed panel. Panel text and rarity counts are cached and rebuilt only
 * when builtVersion differs from the scanner's ScanVersion, so input handlers and EnsureStyles set
 * builtVersion to -1 to request a rebuild. Styles are rebuilt whenever the computed scale changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CosmeticBoxScanner
{
    /// <summary>
    /// The toggle key steps through these in declaration order and wraps, so Hidden goes back to
    /// Icons.
    /// </summary>
    public enum PanelStyle { Icons, Detailed, Hidden }

    // One MonoBehaviour does all rendering + input. Guard against other pauses (menu open,
    // chat open, no level) so the overlay never shows over the UI.
    public class ScannerUI : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently woken instance is the one exposed.
        /// </summary>
        public static ScannerUI Instance;
        /// <summary>
        /// Holds a BoxEntry.InstanceId; every check treats 0 as no selection.
        /// </summary>
        public int SelectedId;            // 0 = none

        bool userCleared;       // true when the player explicitly cleared, so auto-track won't reselect
        bool autoSelected;      // true when the current target was picked by auto-track
        PanelStyle panelMode;

        /// <summary>
        /// Resolved once in Awake; if the field isn't found it stays null and HideReason skips the
        /// menu check.
        /// </summary>
        static FieldInfo fMenuPage;

        // Icon-bar rendering: one texture + count label per rarity.
        readonly int[] rarityCounts = new int[4];
        /// <summary>
        /// Compared with BoxScanner.ScanVersion; assigning -1 is how callers ask for
        /// RebuildPanelText on the next draw.
        /// </summary>
        int builtVersion = -1;
        /// <summary>
        /// rowText, rowColor and rowSelected are parallel lists filled together by
        /// RebuildPanelText, so index i describes the same box in all three.
        /// </summary>
        readonly List<string> rowText = new List<string>();
        readonly List<Color> rowColor = new List<Color>();
        readonly List<bool> rowSelected = new List<bool>();
        string headerText = "";
        string footerText = "";

        // Label rects placed so far this frame, used to declutter the world markers.
        readonly List<Rect> usedLabels = new List<Rect>();

        // GUI scale is tracked separately so a slider change rebuilds the styles.
        float lastScale = -1f;
        /// <summary>
        /// Null until the first EnsureStyles call; styleRow being null is what marks the styles as
        /// not yet built.
        /// </summary>
        GUIStyle styleRow, styleHeader, styleSmall, styleMarker, styleNav, styleCount;
        Texture2D texWhite, texArrow, texStar, texBoxFallback;
        Texture boxIcon;
        /// <summary>
        /// Set before the lookup runs, so a failed or empty search is not repeated every frame.
        /// </summary>
        bool boxIconSearched;

        // ---------- lifecycle ----------

        void Awake()
        {
            Instance = this;
            // The starting panel mode comes from config; later changes only happen through the
            // toggle key.
            panelMode = Plugin.DefaultPanel.Value;
            // Both public and non-public flags are passed, so the lookup works whichever access
            // the field has.
            fMenuPage = typeof(MenuManager).GetField("currentMenuPage",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        }

        void Update()
        {
            var s = BoxScanner.Instance;
            // Nothing happens until a scanner exists.
            if (s == null) return;

            if (!s.InLevel)
            {
                // Leaving a level clears the target and the user's clear, so auto-track works
                // again on the next level.
                SelectedId = 0;
                userCleared = false;
                return;
            }

            // Input runs before the validity checks below, so a target picked or cleared this
            // frame is validated in the same frame.
            HandleInput(s);

            // Drop a selection that's no longer valid.
            if (SelectedId != 0 && s.FindById(SelectedId) == null) SelectedId = 0;
            // Only an auto-picked target is dropped when its waypoint is hidden; a target chosen
            // by cycling stays selected, although DrawNavigation won't draw it.
            if (SelectedId != 0 && autoSelected && s.FindById(SelectedId).WaypointHidden) SelectedId = 0;

            // Auto-lock the nearest box as soon as one is found.
            if (SelectedId == 0 && !userCleared && Plugin.AutoTrackNearest.Value)
            {
                // Takes the first eligible box in the scanner's list order and marks it
                // auto-selected so the hidden-waypoint rule above applies to it.
                for (int i = 0; i < s.Boxes.Count; i++)
                    if (!s.Boxes[i].WaypointHidden) { SelectedId = s.Boxes[i].InstanceId; autoSelected = true; break; }
            }
        }

        void HandleInput(BoxScanner s)
        {
            var kb = Keyboard.current;
            // With no keyboard device there is no input to read.
            if (kb == null) return;

            // Don't steal keys while typing in chat.
            if (ChatManager.instance != null && ChatManager.instance.StateIsActive()) return;

            if (Pressed(kb, Plugin.KeyTogglePanel.Value))
            {
                // Integer step with wrap: Hidden (2) + 1 = 3, and 3 % 3 = 0 gives Icons.
                panelMode = (PanelStyle)(((int)panelMode + 1) % 3);
                // Forces the cached text to be rebuilt for the newly shown panel.
                builtVersion = -1;
            }
            if (Pressed(kb, Plugin.KeyToggleMarkers.Value))
                Plugin.ShowWorldMarkers.Value = !Plugin.ShowWorldMarkers.Value;

            // userCleared blocks auto-track until Cycle runs or the level ends; the rebuild
            // removes the selection marker from the panel.
            if (Pressed(kb, Plugin.KeyClearTarget.Value)) { SelectedId = 0; userCleared = true; builtVersion = -1; }
            if (Pressed(kb, Plugin.KeyNext.Value)) Cycle(s, +1);
            if (Pressed(kb, Plugin.KeyPrev.Value)) Cycle(s, -1);
        }

        /// <summary>
        /// Key.None means the binding is unset and never counts as pressed.
        /// </summary>
        static bool Pressed(Keyboard kb, Key k)
        {
            if (k == Key.None) return false;
            // The keyboard indexer can throw for a key it doesn't support; that is treated as not
            // pressed rather than breaking input handling.
            try { return kb[k].wasPressedThisFrame; } catch { return false; }
        }

        /// <summary>
        /// Steps the selection through boxes ordered by Number and wraps at both ends; a manual
        /// choice clears both the auto flag and the user-cleared flag.
        /// </summary>
        void Cycle(BoxScanner s, int dir)
        {
            if (s.Boxes.Count == 0) return;
            // Sorts a copy, so the scanner's own list order, which the panel and auto-track use,
            // is left alone.
            var sorted = new List<BoxEntry>(s.Boxes);
            sorted.Sort((a, b) => a.Number.CompareTo(b.Number));
            int cur = -1;
            for (int i = 0; i < sorted.Count; i++) if (sorted[i].InstanceId == SelectedId) cur = i;
            // With no current match, forward starts at the first box and backward at the last.
            // Otherwise, e.g. 3 boxes, index 0, dir -1: (0 - 1 + 3) % 3 = 2, wrapping to the last
            // box.
            if (cur < 0) cur = dir > 0 ? 0 : sorted.Count - 1;
            else cur = (cur + dir + sorted.Count) % sorted.Count;
            SelectedId = sorted[cur].InstanceId;
            autoSelected = false;
            userCleared = false;
            builtVersion = -1;
        }

        // ---------- render ----------

        // The overlay is hidden whenever the game is not in its play state or a menu page is
        // open, so it can never show while a menu is open. GameDirector exposes the state;
        // open menus are detected via MenuManager's current menu page.
        bool ShouldDraw()
        {
            // Visibility changes are logged once per change, and only while in a level, so the log
            // isn't flooded every frame.
            string why = HideReason();
            if (why != lastHideReason && BoxScanner.Instance != null && BoxScanner.Instance.InLevel)
            {
                Plugin.Log.LogInfo(why == null ? "Overlay visible." : $"Overlay hidden: {why}");
                lastHideReason = why;
            }
            return why == null;
        }

        string lastHideReason;

        /// <summary>
        /// Returns the first reason the overlay must stay hidden, checked in order: no scanner or
        /// no level, a non-Play game state, then an active menu page; null means draw.
        /// </summary>
        string HideReason()
        {
            var s = BoxScanner.Instance;
            if (s == null || !s.InLevel) return "not in a level";
            if (GameDirector.instance != null && GameDirector.instance.currentState != GameDirector.gameState.Play)
                return "game state " + GameDirector.instance.currentState;

            // Any open menu page (read via reflection) hides the overlay.
            if (MenuManager.instance != null && fMenuPage != null)
            {
                // The field value is cast to Component; anything else, or no open page, leaves the
                // overlay visible.
                var page = fMenuPage.GetValue(MenuManager.instance) as Component;
                if (page != null && page.gameObject.activeInHierarchy)
                    return "menu page open: " + page.name;
            }
            return null;
        }

        void OnGUI()
        {
            // OnGUI is called for several event types per frame; drawing only on Repaint avoids
            // repeating the work for layout and input events.
            if (Event.current.type != EventType.Repaint) return;
            try
            {
                // Passing ShouldDraw also guarantees the scanner exists and is in a level, which
                // the draw calls below rely on.
                if (!ShouldDraw()) return;
                EnsureStyles();
                var s = BoxScanner.Instance;
                // Without a camera only the panels are drawn, since markers and arrows need a
                // projection.
                var cam = GetCamera();
                if (cam != null)
                {
                    if (Plugin.ShowWorldMarkers.Value) DrawWorldMarkers(s, cam);
                    DrawNavigation(s, cam);
                }
                // Hidden mode draws neither panel, but markers and navigation above still show.
                if (panelMode == PanelStyle.Detailed) DrawPanel(s);
                else if (panelMode == PanelStyle.Icons) DrawIconBar(s);
            }
            catch (Exception e)
            {
                // Errors are caught so one bad frame can't keep breaking the GUI, and logging is
                // limited to one entry per 10 seconds of unscaled time.
                if (Time.unscaledTime >= nextUiErrorLog)
                {
                    nextUiErrorLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogError("UI error: " + e);
                }
            }
        }

        float nextUiErrorLog;

        // Main camera is cached; Camera.main is a FindObjectWithTag lookup every call.
        static Camera cachedCam;
        static Camera GetCamera()
        {
            // The cache is reused only while that camera is still alive and active; otherwise
            // Camera.main is queried again.
            if (cachedCam != null && cachedCam.isActiveAndEnabled) return cachedCam;
            cachedCam = Camera.main;
            return cachedCam;
        }

        /// <summary>
        /// Scales with screen height against 1080 with a floor of 0.6, then by the user setting.
        /// E.g. 720p gives 720/1080 ≈ 0.67; 480p would be 0.44 and is raised to 0.6.
        /// </summary>
        float Scale => Mathf.Max(0.6f, Screen.height / 1080f) * Plugin.UiScale.Value;

        // Reuses the game's own cosmetic box sprite (found once via its prefab).
        Texture GetBoxIcon()
        {
            // Returns the cached game texture, or searches the game's cosmetic UI prefab once and
            // falls back to the generated box texture if nothing usable is found.
            if (boxIcon != null) return boxIcon;
            if (!boxIconSearched && CosmeticWorldObjectUI.instance != null)
            {
                boxIconSearched = true;
                try
                {
                    var prefab = CosmeticWorldObjectUI.instance.elementPrefab;
                    if (prefab != null)
                    {
                        // Passing true includes inactive children of the prefab in the search.
                        var img = prefab.GetComponentInChildren<RawImage>(true);
                        if (img != null) boxIcon = img.texture;
                    }
                    Plugin.Log.LogInfo("Box icon: " + (boxIcon != null
                        ? $"using game texture '{boxIcon.name}' {boxIcon.width}x{boxIcon.height}"
                        : "not found, using built-in icon"));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Box icon lookup failed: " + e.Message); }
            }
            return boxIcon != null ? boxIcon : texBoxFallback;
        }

        // Compact column of the game's box icon, one per rarity present, with shadowed counts.
        void DrawIconBar(BoxScanner s)
        {
            // Shares RebuildPanelText with the detailed panel because rarityCounts is filled
            // there.
            if (builtVersion != s.ScanVersion) RebuildPanelText(s);

            float sc = Scale;
            float iconSize = 40f * sc;
            float rowH = 46f * sc;
            float labelW = 110f * sc;
            float pad = 8f * sc;

            int rows = 0;
            // Counts non-empty rarities from index 3 down to 0, the same order the rows are drawn
            // in.
            for (int r = 3; r >= 0; r--) if (rarityCounts[r] > 0) rows++;
            // At least one row of height is kept so the empty-state icon fits.
            float height = pad * 2 + Mathf.Max(1, rows) * rowH;

            // PanelX marks the panel's right edge as a fraction of screen width. E.g. 1920 wide,
            // PanelX 0.98, scale 1: 1881.6 - 110 = 1771.6, then clamped so the bar stays on
            // screen.
            float x = Mathf.Clamp(Screen.width * Plugin.PanelX.Value - labelW, 0f, Mathf.Max(0f, Screen.width - labelW));
            float y = Mathf.Clamp(Screen.height * Plugin.PanelY.Value, 0f, Mathf.Max(0f, Screen.height - height));

            Texture tex = GetBoxIcon();
            float cy = y + pad;

            // Empty state: a dim icon labelled x0 when the scanner reports zero boxes for the
            // level, otherwise ... while the count is not zero.
            if (rows == 0)
            {
                // Nothing found yet: one dim icon, same layout.
                GUI.color = new Color(1f, 1f, 1f, 0.35f);
                GUI.DrawTexture(new Rect(x + pad, cy + (rowH - iconSize) / 2f, iconSize, iconSize), tex, ScaleMode.ScaleToFit);
                ShadowLabel(new Rect(x + pad + iconSize + 6f * sc, cy, labelW - iconSize - pad * 2, rowH),
                    s.TargetAmount == 0 ? "x0" : "...", styleCount, new Color(1, 1, 1, 0.5f));
            }
            else
            {
            for (int r = 3; r >= 0; r--)
            {
                int count = rarityCounts[r];
                if (count == 0) continue;
                // The array index is cast back to the rarity enum to get its colour.
                Color c = BoxScanner.RarityColor((SemiFunc.Rarity)r);
                var iconRect = new Rect(x + pad, cy + (rowH - iconSize) / 2f, iconSize, iconSize);

                // Dark shadow silhouette behind a coloured tint = high contrast on the white box.
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                // A dark copy offset 2*sc down and right acts as a drop shadow behind the tinted
                // icon.
                GUI.DrawTexture(new Rect(iconRect.x + 2f * sc, iconRect.y + 2f * sc, iconRect.width, iconRect.height), tex, ScaleMode.ScaleToFit);
                GUI.color = c;
                GUI.DrawTexture(iconRect, tex, ScaleMode.ScaleToFit);

                ShadowLabel(new Rect(x + pad + iconSize + 6f * sc, cy, labelW - iconSize - pad * 2, rowH), "x" + count, styleCount, c);
                cy += rowH;
            }
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Counts boxes per rarity and builds the header, up to MaxRows row strings with colours
        /// and selection flags, and the footer, all stamped with the current ScanVersion.
        /// </summary>
        void RebuildPanelText(BoxScanner s)
        {
            builtVersion = s.ScanVersion;
            rowText.Clear(); rowColor.Clear(); rowSelected.Clear();
            for (int i = 0; i < rarityCounts.Length; i++) rarityCounts[i] = 0;
            for (int i = 0; i < s.Boxes.Count; i++)
            {
                int r = (int)s.Boxes[i].Rarity;
                // Rarity values outside 0..3 aren't counted in the icon bar, though those boxes
                // still get panel rows.
                if (r >= 0 && r < rarityCounts.Length) rarityCounts[r]++;
            }

            // A negative TargetAmount is treated as unknown, so only the found count is shown.
            string sub = s.TargetAmount >= 0
                ? $"{s.Boxes.Count} found / {s.TargetAmount} spawned"
                : $"{s.Boxes.Count} found";
            headerText = "COSMETIC BOXES  -  " + sub;

            // Rows are the first MaxRows entries in the scanner's list order.
            int shown = Mathf.Min(s.Boxes.Count, Plugin.MaxRows.Value);
            for (int i = 0; i < shown; i++)
            {
                var e = s.Boxes[i];
                bool sel = e.InstanceId == SelectedId;
                // Only one tag is shown, by precedence: truck, then extraction, then damaged, then
                // moved.
                string tag = e.InTruck ? "  [in truck]" : e.InExtraction ? "  [in extraction]"
                    : e.Exploding ? "  [DAMAGED!]" : e.WaypointHidden ? "  [moved by you]" : "";
                string vert = Vertical(e.HeightDelta);
                // The selected row is marked with "> ", others are indented to keep columns
                // aligned; the height text is appended only when Vertical returns something.
                string line = $"{(sel ? "> " : "   ")}#{e.Number}  {BoxScanner.RarityName(e.Rarity).ToUpperInvariant()}  {e.Distance:F1} m{(vert.Length > 0 ? " " + vert : "")}  -  {e.Location}{tag}";
                if (Plugin.ShowCoordinates.Value)
                    line += $"\n      X {e.Position.x:F1}   Y {e.Position.y:F1}   Z {e.Position.z:F1}";
                rowText.Add(line);
                rowColor.Add(BoxScanner.RarityColor(e.Rarity));
                rowSelected.Add(sel);
            }

            // Zero boxes with TargetAmount 0 means the level has none; any other value while empty
            // shows Scanning....
            if (s.Boxes.Count == 0)
                footerText = s.TargetAmount == 0 ? "No cosmetic boxes on this level." : "Scanning...";
            else if (s.Boxes.Count > shown)
                footerText = $"+{s.Boxes.Count - shown} more (farther away)";
            else
                footerText = "";
            // The key-binding hint is always appended, on its own line when a status line precedes
            // it.
            footerText += (footerText.Length > 0 ? "\n" : "") +
                $"{Plugin.KeyPrev.Value}/{Plugin.KeyNext.Value} select   {Plugin.KeyClearTarget.Value} clear   " +
                $"{Plugin.KeyToggleMarkers.Value} markers   {Plugin.KeyTogglePanel.Value} panel";
        }

        /// <summary>
        /// Heights within ±2.5 m are ignored. E.g. 3.7 gives "(4m up)", -6.2 gives "(6m down)", 1.0
        /// gives "".
        /// </summary>
        static string Vertical(float dy)
        {
            if (dy > 2.5f) return $"({dy:F0}m up)";
            if (dy < -2.5f) return $"({-dy:F0}m down)";
            return "";
        }

        /// <summary>
        /// Draws the detailed list: measures every block first, clamps the panel on screen, fills
        /// the background, then draws header, rows with a highlight behind the selected one, and
        /// the footer.
        /// </summary>
        void DrawPanel(BoxScanner s)
        {
            if (builtVersion != s.ScanVersion) RebuildPanelText(s);

            float sc = Scale;
            float width = 430f * sc;
            float pad = 6f * sc;

            // Measure first so the background and positions are exact.
            float total = pad;
            // Heights are measured at the inner width, so wrapped rows, e.g. rows with a
            // coordinates line, get their real height.
            float headerH = styleHeader.CalcHeight(new GUIContent(headerText), width - 2 * pad);
            total += headerH + 2f * sc;
            var rowH = new float[rowText.Count];
            for (int i = 0; i < rowText.Count; i++)
            {
                rowH[i] = styleRow.CalcHeight(new GUIContent(rowText[i]), width - 2 * pad);
                total += rowH[i] + 2f * sc;
            }
            float footerH = footerText.Length > 0
                ? styleSmall.CalcHeight(new GUIContent(footerText), width - 2 * pad) : 0f;
            total += footerH + pad;

            // Clamp so it can NEVER go off-screen (a slider past the edge still leaves the
            // panel fully visible).
            float x = Screen.width * Plugin.PanelX.Value - width;
            // PanelY is the top edge as a fraction of screen height.
            float y = Screen.height * Plugin.PanelY.Value;
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width));
            // Max(0, ...) keeps the clamp range valid when the panel is larger than the screen,
            // pinning it to the top-left.
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - total));

            FillRect(new Rect(x, y, width, total), new Color(0f, 0f, 0f, 0.55f));

            float yy = y + pad;
            GUI.color = new Color(1f, 0.85f, 0.3f, 1f);
            GUI.Label(new Rect(x + pad, yy, width - 2 * pad, headerH), headerText, styleHeader);
            yy += headerH + 2f * sc;

            for (int i = 0; i < rowText.Count; i++)
            {
                var r = new Rect(x + pad, yy, width - 2 * pad, rowH[i]);
                // The highlight extends slightly beyond the row on every side.
                if (rowSelected[i])
                    FillRect(new Rect(x + 2f * sc, yy - 1f * sc, width - 4f * sc, rowH[i] + 2f * sc),
                        new Color(1f, 1f, 1f, 0.12f));
                GUI.color = rowColor[i];
                GUI.Label(r, rowText[i], styleRow);
                yy += rowH[i] + 2f * sc;
            }

            if (footerH > 0f)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(x + pad, yy, width - 2 * pad, footerH), footerText, styleSmall);
            }
            GUI.color = Color.white;
        }

        // World-space marker: a small coloured star tracking each box, with its label placed
        // below it. Clipped to screen and to the camera -- behind the camera nothing is drawn at all.
        static bool ToScreen(Camera cam, Vector3 world, out Vector2 screen, out bool inFront)
        {
            // Converts a world point to GUI pixels. Viewport y is flipped because GUI y grows
            // downward; returns true only when the point is in front of the camera and inside the
            // 0..1 viewport on both axes.
            Vector3 v = cam.WorldToViewportPoint(world);
            // The z test matters because points behind the camera can still project into the 0..1
            // range, mirrored.
            inFront = v.z > 0f;
            screen = new Vector2(v.x * Screen.width, (1f - v.y) * Screen.height);
            return inFront && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
        }

        /// <summary>
        /// Draws a star and label for every box except the selected one and those with hidden
        /// waypoints; boxes off screen or behind the camera are skipped.
        /// </summary>
        void DrawWorldMarkers(BoxScanner s, Camera cam)
        {
            float sc = Scale;
            usedLabels.Clear();
            for (int i = 0; i < s.Boxes.Count; i++)
            {
                var e = s.Boxes[i];
                // The selected box is drawn larger by DrawNavigation instead.
                if (e.InstanceId == SelectedId) continue;
                if (e.WaypointHidden) continue;
                if (!ToScreen(cam, e.Position, out Vector2 p, out bool inFront)) continue;

                float size = 20f * sc;
                Color c = BoxScanner.RarityColor(e.Rarity);
                DrawStar(p, size, c);

                // Label below the star so it never covers the box you're looking at.
                var r = new Rect(p.x - 80f * sc, p.y + size * 0.6f, 160f * sc, 16f * sc);
                // Moves the label down in steps of 15*sc, at most 8 times, then places it anyway.
                // Each step exceeds Overlaps' 14*Scale vertical window, so one step clears a label
                // placed at the same spot.
                for (int k = 0; k < 8 && Overlaps(r); k++) r.y += 15f * sc;
                // Recorded so later labels in this frame avoid this one.
                usedLabels.Add(r);
                ShadowLabel(r, $"{BoxScanner.RarityName(e.Rarity)} {e.Distance:F0}m", styleMarker, c);
            }
            GUI.color = Color.white;
        }

        // Rotationally symmetric star, so it can't be mistaken for an arrow in any
        // orientation. Black outline so it reads on any terrain.
        void DrawStar(Vector2 p, float size, Color c)
        {
            // Outline margin is at least 3 pixels; e.g. size 20 gives max(3, 3.6) = 3.6.
            float o = Mathf.Max(3f, size * 0.18f);
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // The black copy is larger by o and nudged down by 0.15*o, so it shows as an outline
            // with a slight drop.
            GUI.DrawTexture(new Rect(p.x - (size + o) / 2f, p.y - (size + o) / 2f + o * 0.15f, size + o, size + o), texStar);
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - size / 2f, p.y - size / 2f, size, size), texStar);
        }

        /// <summary>
        /// Tests centre distances rather than rectangle intersection: within 110*Scale horizontally
        /// and 14*Scale vertically of any label placed this frame counts as overlapping.
        /// </summary>
        bool Overlaps(Rect r)
        {
            for (int i = 0; i < usedLabels.Count; i++)
            {
                var u = usedLabels[i];
                if (Mathf.Abs(u.center.x - r.center.x) < 110f * Scale && Mathf.Abs(u.center.y - r.center.y) < 14f * Scale)
                    return true;
            }
            return false;
        }

        // Pulsing star + distance for the selected box when it is on screen. Otherwise an arrow
        // points relative to the camera, clamped to the screen edge.
        void DrawNavigation(BoxScanner s, Camera cam)
        {
            if (SelectedId == 0) return;
            var e = s.FindById(SelectedId);
            // A missing or moved box shows no navigation, even if it is still selected.
            if (e == null || e.WaypointHidden) return;
            float sc = Scale;
            Color c = BoxScanner.RarityColor(e.Rarity);

            bool onScreen = ToScreen(cam, e.Position, out Vector2 p, out bool inFront);
            if (onScreen)
            {
                float size = 34f * sc;
                // Size swings ±15% with a 6 rad/s sine, about one pulse per 1.05 seconds.
                float pulse = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);
                DrawStar(p, size * pulse, c);

                // Label is placed BELOW the star, never on it.
                ShadowLabel(new Rect(p.x - 120f * sc, p.y + size, 240f * sc, 24f * sc),
                    $"{BoxScanner.RarityName(e.Rarity).ToUpperInvariant()}  {e.Distance:F0} m", styleNav, c);
            }
            else
            {
                // Direction in camera space; if the box is behind the camera, mirror it so the
                // arrow still says "turn around this way" instead of pointing at itself.
                Vector3 local = cam.transform.InverseTransformPoint(e.Position);
                // Camera-space y is negated to match GUI coordinates, where y grows downward.
                Vector2 dir = new Vector2(local.x, -local.y);
                // A target exactly behind the camera has no sideways offset, so the arrow points
                // down the screen.
                if (local.z < 0 && dir.sqrMagnitude < 0.0001f) dir = new Vector2(0f, 1f);
                // Keep side info even behind the camera, and prefer a horizontal arrow when
                // the target is clearly to the left/right.
                if (local.z < 0 && Mathf.Abs(dir.x) < Mathf.Abs(dir.y) * 0.25f)
                    dir.x = dir.x >= 0f ? Mathf.Abs(dir.y) : -Mathf.Abs(dir.y);
                dir.Normalize();

                Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f);
                float margin = 60f * sc;
                // Distance along dir from the centre to the screen edge inset by margin; the
                // smaller of the two axis limits wins. E.g. 1920x1080, scale 1, dir (1,0): tx =
                // 900, ty = MaxValue, so the arrow sits at (1860, 540).
                float tx = dir.x != 0 ? (Screen.width / 2f - margin) / Mathf.Abs(dir.x) : float.MaxValue;
                float ty = dir.y != 0 ? (Screen.height / 2f - margin) / Mathf.Abs(dir.y) : float.MaxValue;
                Vector2 a = center + dir * Mathf.Min(tx, ty);

                // The arrow texture points up, so adding 90 degrees turns dir (1,0), angle 0, into
                // a right-pointing arrow.
                float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f;
                float size = 36f * sc;

                var prev = GUI.matrix;
                // RotateAroundPivot changes GUI.matrix, which is saved above and restored after
                // drawing so later GUI calls aren't rotated.
                GUIUtility.RotateAroundPivot(angle, a);
                GUI.color = Color.black;
                // The black copy is 2 pixels larger on each side as an outline; this offset isn't
                // scaled.
                GUI.DrawTexture(new Rect(a.x - size / 2f - 2f, a.y - size / 2f - 2f, size + 4f, size + 4f), texArrow);
                GUI.color = c;
                GUI.DrawTexture(new Rect(a.x - size / 2f, a.y - size / 2f, size, size), texArrow);
                GUI.matrix = prev;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the text in near-black offset by one pixel, then in the given colour on top, so
        /// labels read on bright backgrounds. GUI.color is left at c afterwards.
        /// </summary>
        void ShadowLabel(Rect r, string text, GUIStyle st, Color c)
        {
            GUI.color = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, st);
            GUI.color = c;
            GUI.Label(r, text, st);
        }

        /// <summary>
        /// Fills by tinting the white texture; GUI.color is reset to white afterwards.
        /// </summary>
        void FillRect(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, texWhite);
            GUI.color = Color.white;
        }

        void EnsureStyles()
        {
            float sc = Scale;
            // Rebuilds only on the first call or when Scale changes, e.g. from the UI scale slider
            // or a resolution change.
            if (styleRow != null && Mathf.Approximately(sc, lastScale)) return;
            lastScale = sc;

            // Textures don't depend on scale, so they are created once and kept across rebuilds.
            if (texWhite == null) texWhite = Texture2D.whiteTexture;
            if (texArrow == null) texArrow = MakeArrow(64);
            if (texStar == null) texStar = MakeStar(64);
            if (texBoxFallback == null) texBoxFallback = MakeBoxIcon(48);

            styleHeader = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(15f * sc), fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }, wordWrap = false
            };
            styleRow = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(13f * sc), normal = { textColor = Color.white },
                wordWrap = true, richText = false
            };
            styleSmall = new GUIStyle(styleRow) { fontSize = Mathf.RoundToInt(11f * sc) };
            styleMarker = new GUIStyle(styleRow)
            {
                fontSize = Mathf.RoundToInt(12f * sc), alignment = TextAnchor.UpperCenter, wordWrap = false
            };
            styleNav = new GUIStyle(styleRow)
            {
                fontSize = Mathf.RoundToInt(16f * sc), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter, wordWrap = false
            };
            styleCount = new GUIStyle(styleRow)
            {
                fontSize = Mathf.RoundToInt(24f * sc), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = false
            };

            // Cached panel text is rebuilt on the next draw after a style change.
            builtVersion = -1;   // force rebuild at the new size
        }

        /// <summary>
        /// Builds a filled triangle: each row's half-width shrinks linearly from 0.5 at row 0 to 0
        /// at the last row. Texture rows start at the bottom, so the tip is at the top when drawn.
        /// </summary>
        static Texture2D MakeArrow(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of saved
            // scenes.
            t.hideFlags = HideFlags.HideAndDontSave;
            Color clear = new Color(1, 1, 1, 0);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fy = (float)y / (n - 1);
                    float half = (1f - fy) * 0.5f;
                    float cx = Mathf.Abs((float)x / (n - 1) - 0.5f);
                    t.SetPixel(x, y, cx <= half ? Color.white : clear);
                }
            t.Apply();
            return t;
        }

        // 5-point star via per-pixel point-in-polygon test, 4x4 supersampled so the
        // inner/outer vertices stay crisp at any size.
        static Texture2D MakeStar(int n)
        {
            // Outer radius 0.5, inner 0.20, tip pointing up.
            var pts = new Vector2[10];
            // Ten vertices alternate between outer (even index) and inner (odd index) radius,
            // starting straight up at pi/2 and stepping 36 degrees; the centre sits at y 0.47
            // instead of 0.5.
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float r = (i % 2 == 0) ? 0.5f : 0.20f;
                pts[i] = new Vector2(0.5f + r * Mathf.Cos(a), 0.47f + r * Mathf.Sin(a));
            }
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Each pixel tests a 4x4 grid of sub-points; alpha is the covered fraction,
                    // e.g. 8 hits give 0.5.
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            float px = (x + (sx + 0.5f) / 4f) / n;
                            float py = (y + (sy + 0.5f) / 4f) / n;
                            if (InPoly(pts, px, py)) hits++;
                        }
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, hits / 16f));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Even-odd rule: counts polygon edges crossed by a ray running right from the point. The
        /// division is only reached when the edge's endpoints lie on opposite sides of y, so their
        /// y values differ.
        /// </summary>
        static bool InPoly(Vector2[] p, float x, float y)
        {
            bool inside = false;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            {
                if (((p[i].y > y) != (p[j].y > y)) &&
                    (x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x))
                    inside = !inside;
            }
            return inside;
        }

        // Plain white box (lid + body with a seam), like the game's cosmetic box.
        // Used only if the game's own sprite can't be found.
        static Texture2D MakeBoxIcon(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            Color clear = new Color(1, 1, 1, 0);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Coordinates are normalised to 0..1 with y up, so the lid band near the top
                    // is drawn at the top.
                    float fx = (float)x / (n - 1);
                    float fy = (float)y / (n - 1);
                    bool body = fx > 0.12f && fx < 0.88f && fy > 0.10f && fy < 0.72f;
                    bool lid = fx > 0.06f && fx < 0.94f && fy >= 0.74f && fy < 0.90f;
                    bool seam = body && fy > 0.36f && fy < 0.46f;
                    // Lid takes precedence over seam, and seam over body; the gap between body
                    // (below 0.72) and lid (from 0.74) leaves a transparent line between them.
                    t.SetPixel(x, y, lid ? Color.white
                        : seam ? new Color(1f, 1f, 1f, 0.55f)
                        : body ? Color.white
                        : clear);
                }
            t.Apply();
            return t;
        }
    }
}
