/*
 * Opens the ability grid in a chosen input mode and column count and runs frames. It then reads
 * the AbilityGridScroll component's private entrySize, content and thumb fields through Harmony's
 * Traverse. When scrolling has settled, the content's anchored y equals the first visible row
 * times one row's size.
 */
using System.Linq;
using HarmonyLib;
using MiraVia.UI;
using UnityEngine;
using Xunit;

namespace DarkMagic.Tests;

// The ability-select screen scrolls with the selection and the wheel.
public class GridTests
{
    private AbilityGrid grid;
    private AbilityGridScroll scroll;

    // Opens the screen as the host does and shows its first frame.
    private void Open(bool keyboardAndMouse, int columns)
    {
        TestGame.Boot();
        grid = Match.OpenGrid(keyboardAndMouse, columns);
        Engine.Frame(Match.FrameTime);
        scroll = grid.GetComponent<AbilityGridScroll>();
    }

    private float Size => Traverse.Create(scroll).Field("entrySize").GetValue<float>();
    private float ContentY => Traverse.Create(scroll).Field("content").GetValue<RectTransform>().anchoredPosition.y;
    private RectTransform Thumb => Traverse.Create(scroll).Field("thumb").GetValue<RectTransform>();
    /// <summary>
    /// A full second lets the animated scroll settle before anything is checked.
    /// </summary>
    private void Select(int i) { Match.Select(i); Match.Run(1f); }

    [Fact]
    public void SelectionScrollsItsRowIntoTheTenVisibleRows()
    {
        Open(false, 2);
        Assert.Equal("Dark Magic", grid.Entries.Last().abilityName);
        Assert.NotNull(scroll);
        Assert.Equal(AbilityGridScroll.VisibleRows, Traverse.Create(scroll).Field("visibleRows").GetValue<int>());
        Assert.NotNull(Thumb);
        // Rows round up for two columns: with 25 entries last is 24, rows is 13 and MaxFirstRow is
        // 3.
        int last = grid.Entries.Length - 1, rows = (last + 2) / 2;
        Assert.Equal(rows - 10, scroll.MaxFirstRow);

        // With two columns entry 20 is row 20 / 2 = 10, one past rows 0 to 9, so the view moves
        // down by one.
        Select(20); // row 10, just below the view: it becomes the last visible row
        Assert.Equal(1, scroll.FirstRow);
        Assert.Equal(Size, ContentY, 0.5f);
        Select(13); // row 6 is already visible: nothing moves
        Assert.Equal(1, scroll.FirstRow);
        Select(last);
        Assert.Equal(scroll.MaxFirstRow, scroll.FirstRow);
        Assert.Equal(scroll.MaxFirstRow * Size, ContentY, 0.5f);
        float barH = ((RectTransform)Thumb.parent).rect.height;
        // At the last row the thumb rests at the bottom of its track: its anchored y is minus the
        // track height less the thumb height.
        Assert.Equal(-(barH - Thumb.sizeDelta.y), Thumb.anchoredPosition.y, 0.5f);
        Select(4); // row 2, above the view: it goes to the top
        Assert.Equal(2, scroll.FirstRow);
        Assert.Equal(2 * Size, ContentY, 0.5f);
    }

    [Fact]
    public void WheelScrollsOneRowPerFrameWithinRangeInKeyboardAndMouseModeOnly()
    {
        Open(true, 2);
        // A wheel step of -5 still moves only one row in that frame.
        Match.Wheel(-5f);
        Assert.Equal(1, scroll.FirstRow);
        for (int i = 0; i < 10; i++) Match.Wheel(-1f);
        Assert.Equal(scroll.MaxFirstRow, scroll.FirstRow);
        // Such a small delta is ignored, so the view stays at the end.
        Match.Wheel(0.005f); // below the dead zone
        Assert.Equal(scroll.MaxFirstRow, scroll.FirstRow);
        for (int i = 0; i < 10; i++) Match.Wheel(3f);
        Assert.Equal(0, scroll.FirstRow);

        // A selection the game reports out of range is clamped to the last entry.
        grid.SelectedIcon = 999;
        Match.Run(0.5f);
        Assert.Equal(scroll.MaxFirstRow, scroll.FirstRow);

        // In the other input mode the wheel is ignored, so the view and content stay at the top.
        Open(false, 2);
        Match.Wheel(-1f);
        Match.Wheel(-1f);
        Assert.Equal(0, scroll.FirstRow);
        Assert.Equal(0f, ContentY);
    }

    [Fact]
    public void InitSnapsStraightToTheSelectionWhileOtherMovesAnimate()
    {
        Open(false, 2);
        int last = grid.Entries.Length - 1;
        grid.SelectedIcon = last;
        Engine.Frame(Match.FrameTime);
        // One frame after a jump to the last entry the content is only part of the way there,
        // because ordinary moves animate.
        Assert.InRange(ContentY, 1f, scroll.MaxFirstRow * Size - 1f);

        grid.SelectedIcon = 0;
        Match.Run(0.5f);
        grid.SelectedIcon = last;
        // Init jumps straight to the selection: one frame gives the exact end offset, and the
        // selection circle sits on the selected entry under the same parent.
        grid.Init(false);
        Engine.Frame(Match.FrameTime);
        Assert.Equal(scroll.MaxFirstRow * Size, ContentY);
        Assert.Equal(grid.Entries[last].rectTrans.anchoredPosition, grid.selectionCircle.anchoredPosition);
        Assert.Equal(grid.Entries[last].rectTrans.parent, grid.selectionCircle.parent);
    }

    [Fact]
    public void GridThatFitsHasNoScrollbarAndInstallingTwiceAddsOneScroller()
    {
        Open(true, 4);
        // Four columns times ten visible rows holds up to 40 entries, so no scrollbar is built and
        // the range is zero.
        Assert.True(grid.Entries.Length <= 40);
        Assert.Null(Thumb);
        Assert.Equal(0, scroll.MaxFirstRow);
        Assert.DoesNotContain(grid.GetComponentsInChildren<Transform>(true), t => t.name == "MitarelMod_GridScrollbar");
        Match.Wheel(-1f);
        Assert.Equal(0, scroll.FirstRow);

        // Running Awake again and installing a second time must still leave a single scroller on
        // the grid.
        AccessTools.Method(typeof(AbilityGrid), "Awake").Invoke(grid, null);
        AbilityGridScroll.Install(grid);
        Assert.Single(grid.GetComponents<AbilityGridScroll>());
    }
}
