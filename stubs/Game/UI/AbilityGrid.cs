// Stand-in for the game: the ability-select grid (only what the plugin uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
    public Image icon;
    public string abilityName;
}

// Builds one entry per catalog ability in Awake; Init opens the screen.
public class AbilityGrid : MonoBehaviour
{
    private AbilityGridEntry[] grid;
    private int rows;
    private float entrySize = 100f;
    private bool usesKeyboardAndMouse;

    public int columns = 3;
    public RectTransform selectionCircle;
    public int SelectedIcon;
    public float nonSelectedScale = 0.8f;
    public float selectedScale = 1f;

    public AbilityGridEntry[] Entries => grid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : Catalog.Main;
        var panel = (RectTransform)transform;
        Rect r = panel.rect;
        grid = new AbilityGridEntry[list.sprites.Count];
        rows = (grid.Length + columns - 1) / columns;
        for (int i = 0; i < grid.Length; i++)
        {
            var go = new GameObject("Entry " + list.sprites[i].name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(panel, false);
            rt.sizeDelta = new Vector2(entrySize, entrySize);
            rt.anchoredPosition = new Vector2((i % columns) * entrySize - r.width / 2f, -(i / columns) * entrySize + r.height / 2f);
            rt.localScale = Vector3.one * nonSelectedScale;
            var e = go.AddComponent<AbilityGridEntry>();
            e.rectTrans = rt;
            e.abilityName = list.sprites[i].name;
            e.icon = go.AddComponent<Image>();
            e.icon.sprite = list.sprites[i].sprite;
            grid[i] = e;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(bool keyboardAndMouse)
    {
        usesKeyboardAndMouse = keyboardAndMouse;
        enabled = true;
    }

    // A player moving the selection.
    public void Select(int index) => SelectedIcon = Mathf.Clamp(index, 0, grid.Length - 1);
}
