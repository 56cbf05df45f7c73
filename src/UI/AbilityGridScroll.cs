/*
 * Turns the game's ability selection grid into a vertically scrolling list that shows at most ten
 * rows. The Awake postfix installs the component, which moves each entry and the selection circle
 * into a masked content rect, sizes entries to fit the visible rows, and adds a scrollbar when
 * there are more rows than fit. Each LateUpdate picks the first visible row from the mouse wheel
 * or the selected entry, eases the content offset, entry scales and circle toward their targets,
 * and moves the scrollbar thumb. The Init postfix requests a snap so the next frame jumps straight
 * to the targets.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MiraVia.UI
{
    // Yetenek listesine kaydirma ekler. Ogeleri 10 satirlik bir viewport icinde kayan
    // bir iceriga tasiyip secimle ilerletiyorum. Secimdeki buyume degerleri oyunun kendisininki.
    internal sealed class AbilityGridScroll : MonoBehaviour
    {
        public const int VisibleRows = 10;

        private const float ScrollSharpness = 14f;
        private const float CircleSharpness = 22f;
        private const float GrowSharpness = 18f;
        private const float BarWidth = 22f;

        // Yuvarlak koseli sprite kodla ciziliyor.
        private static Sprite roundSprite;
        /// <summary>
        /// Draws a 32x32 white disc with alpha = clamp01(16 - distance from centre): about 1 near
        /// the middle, 0.5 at distance 15.5, and 0 beyond 16. The 15-pixel borders let a sliced
        /// Image stretch the middle while keeping round ends.
        /// </summary>
        private static Sprite RoundSprite()
        {
            // Unity's bool check also rebuilds the sprite if it has been destroyed.
            if (roundSprite) return roundSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = x + 0.5f - 16f;
                    float dy = y + 0.5f - 16f;
                    float a = Mathf.Clamp01(16f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            roundSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f),
                                        100f, 0, SpriteMeshType.FullRect,
                                        new Vector4(15, 15, 15, 15));
            roundSprite.hideFlags = HideFlags.HideAndDontSave;
            return roundSprite;
        }

        private static readonly AccessTools.FieldRef<AbilityGrid, AbilityGridEntry[]> gridRef =
            AccessTools.FieldRefAccess<AbilityGrid, AbilityGridEntry[]>("grid");
        private static readonly AccessTools.FieldRef<AbilityGrid, int> rowsRef =
            AccessTools.FieldRefAccess<AbilityGrid, int>("rows");
        private static readonly AccessTools.FieldRef<AbilityGrid, float> entrySizeRef =
            AccessTools.FieldRefAccess<AbilityGrid, float>("entrySize");
        private static readonly AccessTools.FieldRef<AbilityGrid, bool> keyboardMouseRef =
            AccessTools.FieldRefAccess<AbilityGrid, bool>("usesKeyboardAndMouse");

        private static readonly Vector2 GridPadding = new Vector2(126f, -122f);

        private AbilityGrid owner;
        private AbilityGridEntry[] entries;
        private RectTransform content;
        private RectTransform track;
        private RectTransform thumb;
        private Vector2 contentBase;
        private int columns;
        private int rows;
        private int visibleRows;
        private float entrySize;
        /// <summary>
        /// firstRow is the top visible row. offset is the eased pixel distance actually applied to
        /// the content.
        /// </summary>
        private int firstRow;
        private float offset;
        private Vector2 circlePos;
        /// <summary>
        /// Per-entry size multiplier on top of nonSelectedScale, eased between 1 and selectedScale
        /// / nonSelectedScale.
        /// </summary>
        private float[] grow;
        private int lastSelected = -1;
        /// <summary>
        /// While true, the next LateUpdate jumps to its targets instead of easing. It starts true,
        /// is set again by SnapToSelection, and is cleared at the end of every LateUpdate.
        /// </summary>
        private bool snap = true;

        /// <summary>
        /// Looks for a component with the same class name but a different type, such as one from
        /// another assembly. If found, this one is not installed.
        /// </summary>
        private static bool OtherModInstalled(AbilityGrid grid)
        {
            var scripts = grid.GetComponents<MonoBehaviour>();
            for (int i = 0; i < scripts.Length; i++)
            {
                var s = scripts[i];
                if (s == null) continue;
                if (s.GetType().Name != "AbilityGridScroll") continue;
                if (s.GetType() == typeof(AbilityGridScroll)) continue;
                return true;
            }
            return false;
        }

        public static void Install(AbilityGrid grid)
        {
            // Skips grids already handled, grids with no entries and grids without a selection
            // circle. If Build throws, the half-built component is destroyed.
            if (grid == null || grid.GetComponent<AbilityGridScroll>() != null) return;
            if (OtherModInstalled(grid)) return;

            var entries = gridRef(grid);
            if (entries == null || entries.Length == 0 || grid.selectionCircle == null) return;

            var scroll = grid.gameObject.AddComponent<AbilityGridScroll>();
            try
            {
                scroll.Build(grid, entries);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Yetenek listesi kaydirma kurulamadi: " + e);
                UnityEngine.Object.Destroy(scroll);
            }
        }

        public void SnapToSelection()
        {
            snap = true;
            // Resetting lastSelected to -1 makes the next frame check the selected row again.
            lastSelected = -1;
        }

        public void ScrollBy(int rowsDelta)
        {
            // Uses the same range LateUpdate enforces.
            firstRow = Mathf.Clamp(firstRow + rowsDelta, 0, MaxFirstRow);
        }

        public int FirstRow => firstRow;
        /// <summary>
        /// For example, 13 rows with 10 visible gives 3, so the last page shows rows 3 to 12.
        /// </summary>
        public int MaxFirstRow => Mathf.Max(0, rows - visibleRows);

        private void Build(AbilityGrid grid, AbilityGridEntry[] gridEntries)
        {
            owner = grid;
            entries = gridEntries;

            var panelRt = (RectTransform)grid.transform;
            var rect = panelRt.rect;
            columns = Mathf.Max(1, grid.columns);
            rows = Mathf.Max(1, rowsRef(grid));

            visibleRows = Mathf.Min(rows, VisibleRows);
            // Picks a square cell size so that columns * visibleRows cells fill 90% of the panel
            // area. A 900x600 panel with 6 columns and 10 rows gives sqrt(540000 * 0.9 / 60) = 90.
            // The size is also written into the grid's private entrySize field.
            entrySize = Mathf.Sqrt(rect.width * rect.height * 0.9f / (columns * visibleRows));
            entrySizeRef(grid) = entrySize;

            var viewport = NewRect("MitarelMod_GridViewport", panelRt);
            // The viewport takes the selection circle's sibling slot, keeping its draw order among
            // the panel's other children.
            viewport.SetSiblingIndex(grid.selectionCircle.GetSiblingIndex());

            content = NewRect("MitarelMod_GridContent", viewport);
            // Starting position of the content; LateUpdate adds the scroll offset to it.
            contentBase = content.anchoredPosition;
            grid.selectionCircle.SetParent(content, false);

            grow = new float[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                e.rectTrans.SetParent(content, false);
                int row = i / columns, col = i % columns;
                // Lays entries out row by row from the panel's top-left, shifted by GridPadding.
                // With 3 columns, index 7 lands at row 2, column 1.
                e.rectTrans.anchoredPosition = GridPadding +
                    new Vector2(col * entrySize - rect.width / 2f,
                                -row * entrySize + rect.height / 2f);
                grow[i] = 1f;
                ApplyScale(i);
            }

            // The visible band is measured from the first entry's visual centre. It extends 0.64
            // of an entry above it, and down to 0.55 of an entry below the last visible row's
            // centre, so part of the next row shows.
            float center = VisualCenter(entries[0]).y;
            float visBottom = center - (visibleRows - 1) * entrySize;
            float visTop = center + entrySize * 0.64f;
            float peek = visBottom - entrySize * 0.55f;

            var mask = viewport.gameObject.AddComponent<RectMask2D>();
            // Turns the band into insets from the panel rect. The negative horizontal padding
            // widens the mask by 400 units on each side.
            mask.padding = new Vector4(-400f, peek - rect.yMin, -400f, rect.yMax - visTop);
            mask.softness = new Vector2Int(0, Mathf.RoundToInt(entrySize * 0.08f));

            // The scrollbar is placed 0.75 of an entry to the right of the last entry in the first
            // row, and only when some rows are hidden.
            if (rows > visibleRows)
                BuildScrollbar(panelRt, VisualCenter(entries[Mathf.Min(columns, entries.Length) - 1]).x
                    + entrySize * 0.75f, visTop, peek);
        }

        private static RectTransform NewRect(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = parent.pivot;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        private Vector2 VisualCenter(AbilityGridEntry e)
        {
            var rt = e.rectTrans;
            var scaled = Vector2.Scale(rt.rect.size, rt.localScale);
            // Moves from the pivot to the rect centre using the scaled size. For example, pivot
            // (0,1) with a scaled size of 80x80 shifts by (+40, -40).
            return (Vector2)rt.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - rt.pivot, scaled);
        }

        private void BuildScrollbar(RectTransform parent, float x, float top, float bottom)
        {
            // The track is shortened by a quarter of an entry at each end of the band.
            float margin = entrySize * 0.25f;

            track = NewBar("MitarelMod_GridScrollbar", parent, new Color(0f, 0f, 0f, 0.22f));
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f);
            track.sizeDelta = new Vector2(BarWidth, top - bottom - margin * 2f);
            track.localPosition = new Vector3(x, (top + bottom) / 2f, 0f);

            thumb = NewBar("Thumb", track, new Color(1f, 1f, 1f, 0.9f));
            // The thumb is anchored to the track's top, so its y position measures travel
            // downward.
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 1f);
            thumb.pivot = new Vector2(0.5f, 1f);
        }

        private static RectTransform NewBar(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = RoundSprite();
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return rt;
        }

        // Yalnizca scale uygular.
        private void ApplyScale(int i)
        {
            var rt = entries[i].rectTrans;
            var r = rt.rect;
            // Target size in units, divided by the rect size to get the scale. For example,
            // nonSelectedScale 0.8, grow 1 and entrySize 90 give 72, so a 100-wide rect gets x
            // scale 0.72.
            float target = owner.nonSelectedScale * grow[i] * entrySize;
            rt.localScale = new Vector3(target / r.width, target / r.height, 1f);
        }

        /// <summary>
        /// Fraction of the remaining distance covered in dt, independent of frame rate. With k 14
        /// and dt 1/60 it is 1 - e^-0.233, about 0.21.
        /// </summary>
        private static float Approach(float k, float dt) => 1f - Mathf.Exp(-k * dt);

        private void LateUpdate()
        {
            if (owner == null || content == null || !owner.enabled) return;
            // Unscaled time keeps the easing going when Time.timeScale is changed.
            float dt = Time.unscaledDeltaTime;

            // Clamped so an out-of-range SelectedIcon can't index past the entries.
            int selected = Mathf.Clamp(owner.SelectedIcon, 0, entries.Length - 1);

            // Fare: yalnizca oyun fare modundayken.
            if (keyboardMouseRef(owner) && Mouse.current != null)
            {
                float wheel = Mouse.current.scroll.ReadValue().y;
                // Moves one row per frame that has wheel input. The clamp below keeps the result
                // in range.
                if (wheel > 0.01f) firstRow--;
                else if (wheel < -0.01f) firstRow++;
            }

            // Klavye/joystik: yalnizca secim degistiginde.
            if (selected != lastSelected)
            {
                // Scrolls only as far as needed to show the selected row. With 10 visible rows and
                // firstRow 0, selecting row 12 sets firstRow to 3.
                int row = selected / columns;
                if (row < firstRow) firstRow = row;
                else if (row > firstRow + visibleRows - 1) firstRow = row - visibleRows + 1;
                lastSelected = selected;
            }
            firstRow = Mathf.Clamp(firstRow, 0, MaxFirstRow);

            float targetOffset = firstRow * entrySize;
            offset = snap ? targetOffset : Mathf.Lerp(offset, targetOffset, Approach(ScrollSharpness, dt));
            // Within half a unit it jumps to the target, so the lerp doesn't keep taking tiny
            // steps.
            if (Mathf.Abs(offset - targetOffset) < 0.5f) offset = targetOffset;
            content.anchoredPosition = contentBase + new Vector2(0f, offset);

            // ApplyScale already multiplies by nonSelectedScale, so the selected entry's
            // multiplier is the ratio of the two scales. It falls back to 1 when nonSelectedScale
            // is near zero.
            float growRatio = owner.nonSelectedScale > 0.0001f
                            ? owner.selectedScale / owner.nonSelectedScale : 1f;
            float growK = snap ? 1f : Approach(GrowSharpness, dt);
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] == null) continue;
                grow[i] = Mathf.Lerp(grow[i], i == selected ? growRatio : 1f, growK);
                ApplyScale(i);
            }

            // Cember secili girdiyi sarmalar.
            var target = entries[selected].rectTrans.anchoredPosition;
            circlePos = snap ? target : Vector2.Lerp(circlePos, target, Approach(CircleSharpness, dt));
            owner.selectionCircle.anchoredPosition = circlePos;

            UpdateScrollbar();
            snap = false;
        }

        private void UpdateScrollbar()
        {
            if (track == null) return;
            float barH = track.rect.height;
            // Thumb height matches the visible fraction of rows, with a 44-unit minimum. A
            // 400-tall track showing 10 of 20 rows gets 200.
            float thumbH = Mathf.Max(barH * visibleRows / rows, 44f);
            float traveled = MaxFirstRow > 0
                           ? Mathf.Clamp01(offset / (MaxFirstRow * entrySize)) : 0f;
            thumb.sizeDelta = new Vector2(BarWidth, thumbH);
            thumb.anchoredPosition = new Vector2(0f, -(barH - thumbH) * traveled);
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        static void Postfix(AbilityGrid __instance) => AbilityGridScroll.Install(__instance);
    }

    [HarmonyPatch(typeof(AbilityGrid), "Init")]
    internal static class Patch_AbilityGrid_Init
    {
        /// <summary>
        /// Does nothing if Awake didn't install a scroller on this grid.
        /// </summary>
        static void Postfix(AbilityGrid __instance)
        {
            var scroll = __instance.GetComponent<AbilityGridScroll>();
            if (scroll != null) scroll.SnapToSelection();
        }
    }
}
