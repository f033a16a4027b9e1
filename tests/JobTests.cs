/*
 * Checks each of the plug-in's jobs end to end by feeding script lines to the example host through
 * HostTest's Start and Run, then reading the scanner's tracked boxes, the overlay's selection, the
 * log and what the GUI recorded. Box numbers in the expectations are the script's spawn order, and
 * distances follow from the coordinates given.
 */
using System;
using System.Linq;
using CosmeticBoxScanner;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One test a job, each through Plugin as the example's loader adds it.</summary>
public class JobTests : HostTest
{
    /// <summary>
    /// Passed to Start after the [Display] header to make the detailed panel the one shown first.
    /// </summary>
    const string Detailed = "DefaultPanel = Detailed";

    [Fact]
    public void Load_BindsSettingsAndPutsScannerAndOverlayOnOneObject()
    {
        Start();
        Assert.NotNull(BoxScanner.Instance);
        Assert.Same(BoxScanner.Instance.gameObject, ScannerUI.Instance.gameObject);
        Assert.Equal(Key.F6, Plugin.KeyTogglePanel.Value);
        Assert.Equal(PanelStyle.Icons, Plugin.DefaultPanel.Value);
        Assert.Equal(8, Plugin.MaxRows.Value);
        Assert.Equal(120f, Plugin.HideAfterTouchSeconds.Value);
        Assert.Contains("Cosmetic Box Scanner 1.1.0 loaded.", Log);
    }

    [Fact]
    public void Track_NumbersRegisteredBoxesAndListsNearestFirst()
    {
        Run("level 3 Manor\nplayer 0 0 0\nbox Rare 3 4 0\nbox Common 0 0 2 truck\nwait 0.5");
        // Box 1 at (3, 4, 0) is 5 m from the player at the origin and box 2 at (0, 0, 2) only 2 m,
        // so nearest first gives 2, then 1.
        Assert.Equal(new[] { 2, 1 }, Scanner.Boxes.Select(b => b.Number));
        Assert.Equal(SemiFunc.Rarity.Rare, Box(1).Rarity);
        Assert.Equal(5f, Box(1).Distance, 3);
        // The 5 m is the 3-4-5 triangle from the player's position, not from the eye 1.6 m higher,
        // and the height difference is the box's y of 4.
        Assert.Equal(4f, Box(1).HeightDelta, 3);
        Assert.Equal("Truck", Box(2).Location);
        // The target comes from "level 3", not from the two boxes actually spawned.
        Assert.Equal(3, Scanner.TargetAmount);
        Assert.Contains("DETECTED #1 rarity=Rare pos=(3.00, 4.00, 0.00)", Log);
        Assert.Contains("Scan [Manor]: 2 box(es) tracked, game reports 3 spawned.", Log);

        Run("move 1 0 0 10\nwait 0.3");
        Assert.Equal(10f, Box(1).Position.z);
        Assert.Equal(10f, Box(1).Distance, 3);
    }

    [Fact]
    public void DeepSweep_FindsUnregisteredBoxAndKeepsIt()
    {
        // modbox skips RoundDirector's list, so the box must wait for the sweep: unseen after 1 s,
        // expected by 3.5 s.
        Run("level 1 Manor\nmodbox Uncommon 0 0 5\nwait 1");
        Assert.Empty(Scanner.Boxes);
        Run("wait 2.5");
        Assert.False(Box(1).FromRegistry);
        Assert.Contains("source=scene-sweep", Log);
        Run("wait 4");
        Assert.Single(Scanner.Boxes);
    }

    [Fact]
    public void Despawn_DropsTheBox()
    {
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5\ndestroy 1\nwait 0.3");
        Assert.Empty(Scanner.Boxes);
        Assert.Contains("Box #1 (Rare) gone (extracted/destroyed).", Log);
    }

    [Fact]
    public void LevelChange_ClearsAndRestartsNumbering()
    {
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5\nlobby");
        Assert.Empty(Scanner.Boxes);
        Assert.Contains("Clearing 1 box(es): left level", Log);
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5\nshop");
        Assert.Empty(Scanner.Boxes);
        // Loading a second named level clears with a different reason than leaving for the lobby
        // or shop, and numbering restarts, so box 1 is now the Common one.
        Run("level 2 Manor\nbox Rare 0 0 5\nbox Rare 0 0 6\nwait 0.5\nlevel 1 Arctic\nbox Common 0 0 5\nwait 0.5");
        Assert.Contains("Clearing 2 box(es): new level", Log);
        Assert.Equal(SemiFunc.Rarity.Common, Box(1).Rarity);
        Assert.Single(Scanner.Boxes);
    }

    [Fact]
    public void Location_FromRoomOrPosition()
    {
        Run("level 0 Manor\nbox Common 0 0 5\nwait 0.5");
        Assert.Equal("Unknown area", Box(1).Location);
        // Box 4 names no room; the only Module is the Kitchen room the host made at box 3's spot
        // (0, 0, 7), nearest to (0, 0, 8), so both report the short name "Kitchen".
        Run("level 4 Manor\nbox Common 0 0 5 truck\nbox Common 0 0 6 extraction\nbox Common 0 0 7 Module - Manor - N - Kitchen(Clone)\nbox Common 0 0 8\nwait 0.5");
        Assert.Equal(new[] { "Truck", "Extraction point", "Kitchen", "Kitchen" }, Enumerable.Range(1, 4).Select(n => Box(n).Location));
    }

    [Fact]
    public void Grab_HidesWaypointWhileHeldAndAfterRelease()
    {
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5");
        Plugin.HideAfterTouchSeconds.Value = 10f;
        // Released after 5 s and checked 9 s later, still inside the 10 s window; 2 s more makes
        // 11 s and the waypoint returns.
        Run("grab 1\nwait 5\nrelease 1\nwait 9");
        Assert.True(Box(1).WaypointHidden);
        Assert.Contains("Box #1 (Rare) picked up: waypoint hidden for 10s after release.", Log);
        Run("wait 2");
        Assert.False(Box(1).WaypointHidden);

        Plugin.HideAfterTouchSeconds.Value = 0f;
        // With the setting at 0, even a box still held is not hidden.
        Run("grab 1\nwait 1");
        Assert.False(Box(1).WaypointHidden);
    }

    [Fact]
    public void AutoTrack_PicksNearestShownBox()
    {
        Run("level 2 Manor\nbox Rare 0 0 10\nbox Common 0 0 5\nwait 0.5");
        // Box 2 at 5 m is nearer than box 1 at 10 m; grabbing box 2 hides it, so selection moves
        // on to box 1.
        Assert.Equal(Box(2).InstanceId, ScannerUI.Instance.SelectedId);
        Run("grab 2");
        Assert.Equal(Box(1).InstanceId, ScannerUI.Instance.SelectedId);
    }

    [Fact]
    public void Keys_SelectByNumberWrappingAndClear()
    {
        // Boxes at 30, 5 and 10 m are numbered 1, 2 and 3 by spawn order; F10 clears the selection
        // to id 0.
        Run("level 3 Manor\nbox Rare 0 0 30\nbox Rare 0 0 5\nbox Rare 0 0 10\nwait 0.5\nkey F10\nwait 1");
        Assert.Equal(0, ScannerUI.Instance.SelectedId);
        Run("key F8");
        Assert.Equal(Box(1).InstanceId, ScannerUI.Instance.SelectedId);
        // F7 from #1 wraps back to #3, and the next F8 wraps forward from #3 to #1.
        Run("key F7");
        Assert.Equal(Box(3).InstanceId, ScannerUI.Instance.SelectedId);
        Run("key F8");
        Assert.Equal(Box(1).InstanceId, ScannerUI.Instance.SelectedId);
        // While chat is open the key is ignored and #1 stays selected.
        Run("chat open\nkey F8");
        Assert.Equal(Box(1).InstanceId, ScannerUI.Instance.SelectedId);
    }

    [Fact]
    public void F6_CyclesPanelFromDefault()
    {
        Start("[Display]", Detailed);
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5");
        Assert.Contains("COSMETIC BOXES  -  1 found / 1 spawned", Labels);
        Run("key F6");
        // One F6 leaves neither the detailed header nor icon counts, and a second shows the icon
        // counts, so the cycle runs detailed, neither, icons.
        Assert.DoesNotContain(Labels, l => l.StartsWith("COSMETIC") || l == "x1");
        Run("key F6");
        Assert.Contains("x1", Labels);
    }

    [Fact]
    public void IconBar_CountsPerRarityHighestFirst()
    {
        Run("level 3 Manor\nwait 0.1");
        Assert.Contains("...", Labels);
        Run("box Common 0 0 5\nbox Rare 0 0 6\nbox Rare 0 0 7\nwait 0.5");
        var counts = GUI.Recorded.Where(r => r.Text == "x2" || r.Text == "x1").ToList();
        // Each count label appears twice, and the two Rare boxes' x2 comes before the Common x1;
        // the second x2 is in Rare's colour.
        Assert.Equal(new[] { "x2", "x2", "x1", "x1" }, counts.Select(r => r.Text));
        Assert.Equal(BoxScanner.RarityColor(SemiFunc.Rarity.Rare), counts[1].Color);
        Assert.Contains(Textures, t => t.Texture.name == "cosmetic box placeholder" && t.Color.Equals(BoxScanner.RarityColor(SemiFunc.Rarity.Common)));
        Run("level 0 Arctic\nwait 0.5");
        Assert.Contains("x0", Labels);
    }

    [Fact]
    public void DetailedPanel_ListsRowsUpToMaxRows()
    {
        Start("[Display]", Detailed, "MaxRows = 1");
        // With MaxRows 1 only #1 at 5 m in the truck gets a row; #2 at 20 m is counted in "+1
        // more".
        Run("level 3 Manor\nplayer 0 0 0\nbox Rare 3 4 0 truck\nbox Common 0 0 20\nwait 0.5");
        Assert.Contains("COSMETIC BOXES  -  2 found / 3 spawned", Labels);
        Assert.Contains("> #1  RARE  5.0 m (4m up)  -  Truck  [in truck]\n      X 3.0   Y 4.0   Z 0.0", Labels);
        Assert.DoesNotContain(Labels, l => l.Contains("#2"));
        Assert.Contains("+1 more (farther away)\nF7/F8 select   F10 clear   F9 markers   F6 panel", Labels);

        Plugin.ShowCoordinates.Value = false;
        Run("wait 0.3");
        Assert.Contains("> #1  RARE  5.0 m (4m up)  -  Truck  [in truck]", Labels);
        // Target 0 with nothing found gives the no-boxes text, while target 2 with nothing found
        // gives "Scanning...".
        Run("level 0 Arctic\nwait 0.5");
        Assert.Contains(Labels, l => l.StartsWith("No cosmetic boxes on this level.\n"));
        Run("level 2 Arctic\nwait 0.5");
        Assert.Contains(Labels, l => l.StartsWith("Scanning...\n"));
    }

    [Fact]
    public void Markers_ForShownUnselectedBoxesToggledByF9()
    {
        // Boxes sit at eye height; box 1 is nearest and auto-selected and box 3 is held, so only
        // box 2, about 20 m away, gets a marker.
        Run("level 3 Manor\nbox Rare 0 1.6 10\nbox Common 2 1.6 20\nbox Uncommon -2 1.6 25\ngrab 3\nwait 0.5");
        Assert.Contains("Common 20m", Labels);
        Assert.DoesNotContain(Labels, l => l.StartsWith("Rare ") || l.StartsWith("Uncommon"));
        Run("key F9");
        Assert.DoesNotContain("Common 20m", Labels);
        Run("key F9");
        Assert.Contains("Common 20m", Labels);
    }

    [Fact]
    public void Navigation_StarOnScreenArrowOffScreen()
    {
        Run("level 1 Manor\nbox Rare 0 1.6 10\nwait 0.5");
        Assert.Contains("RARE  10 m", Labels);
        // With the camera facing +Z, (10, 1.6, -1) lies to the right and slightly behind, giving
        // negative depth, so an arrow at 90 degrees replaces the label, centred 60 px from the
        // right edge of 1920.
        Run("move 1 10 1.6 -1\nwait 0.3");
        Assert.DoesNotContain(Labels, l => l.StartsWith("RARE"));
        var arrow = Textures.Last(t => t.Rotation != 0f);
        Assert.Equal(90f, arrow.Rotation, 2);
        Assert.Equal(1920f - 60f, arrow.Rect.center.x, 1);
        Run("move 1 0 1.6 -10\nwait 0.3");
        Assert.DoesNotContain(Labels, l => l.StartsWith("RARE"));
        Assert.Equal(135f, Textures.Last(t => t.Rotation != 0f).Rotation, 2);
    }

    [Fact]
    public void Overlay_HiddenOutsidePlayOrWithMenuOpen()
    {
        // Outside the Play state nothing at all is recorded, and the log gives the state.
        Run("level 1 Manor\nbox Rare 0 0 5\nwait 0.5\nstate Outro");
        Assert.Empty(GUI.Recorded);
        Assert.Contains("Overlay hidden: game state Outro", Log);
        Run("state Play");
        Assert.NotEmpty(GUI.Recorded);
        Assert.Contains("Overlay visible.", Log);
        Run("menu open");
        Assert.Empty(GUI.Recorded);
        // The logged page name is the GameObject name GameHost gives the menu page.
        Assert.Contains("Overlay hidden: menu page open: Menu Page", Log);
    }
}
