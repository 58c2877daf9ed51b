/*
 * Builds two menu pages over one shared loadout, which is read through the `_get` delegate and
 * edited only by passing a mutation to `_change`. The loadout page holds option rows for stats and
 * upgrades, a crest dial, and a crest panel whose slot cells sit at the crest sprite's slot
 * positions. Choosing a cell stores which crest, slot or Vesticrest colour is being filled in
 * static fields and opens the picker page. The picker page reads those fields to lay out a grid of
 * matching tools, and a pick writes the loadout and reopens the loadout page. The picked button's
 * index is kept through the round trip so focus returns to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Menu;

/// <summary>The Loadout menu: the crest and its slots, masks, spools, needle, and the pouch and kit.</summary>
internal static class LoadoutPages
{
    /// <summary>
    /// Offset of the option column; the crest panel and every cell placed on it are positioned
    /// relative to `CrestPos` instead.
    /// </summary>
    private static readonly Vector2 ListPos = new(-440f, -30f);
    private static readonly Vector2 CrestPos = new(480f, 30f);
    private const float ListWidth = 960f;
    private const float CrestHeight = 540f;
    /// <summary>
    /// Used both as a whole tint for unearned icons and, through its alpha alone, to fade slot
    /// frames that are off or empty.
    /// </summary>
    private static readonly Color Dim = new(1f, 1f, 1f, 0.22f);
    /// <summary>
    /// Grey tint for picker icons whose tool is already worn elsewhere in the same crest.
    /// </summary>
    private static readonly Color Taken = new(0.55f, 0.55f, 0.55f, 1f);

    private static MenuPage _loadoutPage;
    private static MenuPage _pickerPage;
    /// <summary>
    /// Reads the current loadout; `_change` applies a mutation to it, so no edit here touches a
    /// loadout directly.
    /// </summary>
    private static Func<Loadout> _get;
    private static Action<Action<Loadout>> _change;

    /// <summary>The crest panel is rebuilt whenever the crest (or its slots) change.</summary>
    private static string _shownCrest;
    /// <summary>
    /// Kept so the crest panel can link navigation to the crest dial and refresh the masks row when
    /// the crest changes.
    /// </summary>
    private static MenuOptionHorizontal _crestRow;
    private static MenuOptionHorizontal _masksRow;
    /// <summary>
    /// The Abilities button: the first selectable under the crest dial and the head of the lower
    /// navigation chain.
    /// </summary>
    private static Selectable _belowCrest;
    /// <summary>
    /// Status line under the crest, rewritten whenever a slot cell gains selection.
    /// </summary>
    private static Text _slotInfo;
    /// <summary>
    /// Crest slot cells first, then Vesticrest cells; indices into this list are what `_pickSlot`
    /// and `_returnFocusSlot` carry for focus.
    /// </summary>
    private static readonly List<MenuButton> SlotButtons = [];

    /// <summary>
    /// Picker state set just before the picker opens and read by `BuildPicker` and `Pick`;
    /// `_pickSlot` is a crest slot index, or a button index when `_pickExtra` is set.
    /// </summary>
    private static string _pickCrest;
    private static int _pickSlot = -1;
    /// <summary>Which slot the crest panel focuses when its pick is cancelled; -1 keeps first-selection.</summary>
    private static int _returnFocusSlot = -1;
    /// <summary>Non-null while picking a Vesticrest tool rather than a crest slot's.</summary>
    private static ToolItemType? _pickExtra;
    /// <summary>
    /// Order fixes the dial bits: index 0 is bit 0 (blue) and index 1 is bit 1 (yellow).
    /// </summary>
    private static readonly ToolItemType[] VesticrestTypes =
    [
        ToolItemType.Blue,
        ToolItemType.Yellow,
    ];

    /// <summary>Short display names for the four <see cref="VesticrestTypes"/> combinations, in dial order; indices
    /// match the dial (bit 0 = blue, bit 1 = yellow).</summary>
    private static string[] VesticrestNames => new[] { "none", "blue", "yellow", "both" }
        .Select(k => Loc.T("loadout.vesticrests." + k)).ToArray();

    /// <summary>Point the loadout layouts at their pages. Each page's behaviour is switched on <see cref="MenuPage.Navigate"/>.</summary>
    public static void Init(MenuPage loadoutPage, MenuPage pickerPage, Func<Loadout> get, Action<Action<Loadout>> change)
    {
        // Only stores references; building happens later through `BuildLoadout` and `BuildPicker`.
        _loadoutPage = loadoutPage;
        _pickerPage = pickerPage;
        _get = get;
        _change = change;
        _loadoutPage.Navigate = NavigateLoadout;
        _pickerPage.Navigate = NavigatePicker;
    }

    public static void BuildLoadout(MenuPage page, Action openAbilities)
    {
        // A snapshot used only for the rows' starting values; the callbacks call `_get()` again so
        // they see later edits.
        var l = _get();
        page.Content.anchoredPosition = ListPos;
        // Any taller and the list won't fit above the header without squeezing the options together.
        page.Content.sizeDelta = new Vector2(ListWidth, 860f);
        // Each row's index is offset from the value it stores: masks run 5 to 10, so 7 masks is
        // index 2, and choosing index 3 stores 8.
        _masksRow = MenuKit.AddIconOption(page, Loc.T("loadout.masks"), Range(5, 10), l.masks - 5, i => _change(x => x.masks = 5 + i),
            (i, strip) => { if (!StatArt.DrawHealth(strip, 5 + i, _get().crest)) DrawRepeated(strip, null, 5 + i, 10, new Vector2(34, 46), 46); }, rowWidth: ListWidth);
        // Silk runs 9 to 18, so index 0 stores 9 and index 9 stores 18.
        MenuKit.AddIconOption(page, Loc.T("loadout.silk"), Range(9, 18), l.silk - 9, i => _change(x => x.silk = 9 + i),
            (i, strip) => { if (!StatArt.DrawSilk(strip, 9 + i)) DrawRepeated(strip, null, 9 + i, 18, new Vector2(20, 34), 26); }, rowWidth: ListWidth);
        MenuKit.AddIconOption(page, Loc.T("loadout.silk_hearts"), Range(0, 3), l.silkHearts, i => _change(x => x.silkHearts = i),
            (i, strip) => DrawRepeated(strip, StatArt.SilkHeart, i, 3, new Vector2(58, 62), 70), rowWidth: ListWidth);
        // Needle level uses the index directly, labelled by `Loadout.NeedleNames`; pips are drawn
        // for up to 4 levels.
        MenuKit.AddIconOption(page, Loc.T("loadout.needle"), Loadout.NeedleNames, l.needle, i => _change(x => x.needle = i),
            (i, strip) => DrawLevel(strip, StatArt.NeedleLevel(i), i, 4, rotateIcon: true), rowWidth: ListWidth);
        MenuKit.AddIconOption(page, Loc.T("loadout.tool_pouch"), Range(0, 4), l.toolPouch, i => _change(x => x.toolPouch = i),
            (i, strip) => DrawLevel(strip, StatArt.Pouch, i, 4), rowWidth: ListWidth);
        MenuKit.AddIconOption(page, Loc.T("loadout.crafting_kit"), Range(0, 4), l.craftingKit, i => _change(x => x.craftingKit = i),
            (i, strip) => DrawLevel(strip, StatArt.Kit, i, 4), rowWidth: ListWidth);

        // Vesticrest colours: a multi-select where the index is blue + 2·yellow.
        MenuKit.AddIconOption(page, Loc.T("loadout.vesticrests"), VesticrestNames,
            (l.vesticrestBlue ? 1 : 0) + (l.vesticrestYellow ? 2 : 0), i =>
            {
                // Splits the dial index back into flags: index 3 gives blue and yellow, and index
                // 2 gives yellow only.
                var blue = (i & 1) != 0;
                var yellow = (i & 2) != 0;
                // Leaves early when nothing changed, so re-selecting the same entry neither writes
                // the loadout nor rebuilds the crest panel.
                if (_get().vesticrestBlue == blue && _get().vesticrestYellow == yellow) return;
                _change(x => { x.vesticrestBlue = blue; x.vesticrestYellow = yellow; });
                // Skipped while `_shownCrest` is still null, which is the case during
                // `BuildLoadout` before its panel is first built.
                if (_shownCrest != null) BuildCrestPanel(page); // slot rows use the held colour
            },
            (i, strip) =>
            {
                // Draws one frame per colour, bright when its bit is set and faded to `Dim`'s
                // alpha when not; with a step of 70, yellow sits 70 units right of blue.
                for (var b = 0; b < VesticrestTypes.Length; b++)
                {
                    var type = VesticrestTypes[b];
                    var on = (i & (1 << b)) != 0;
                    var colour = StatArt.SlotColor(type);
                    if (!on) colour.a *= Dim.a;
                    UiArt.AddImage(strip, "Slot" + b, StatArt.SlotFrame(type),
                        new Vector2(58, 58), new Vector2(-strip.sizeDelta.x / 2f + 34 + (b * 70), 0), colour);
                }
            }, rowWidth: ListWidth);

        // Display names are the same `Crests()` list the dial uses, so dial index i always maps to
        // `crests[i]`.
        var crests = Crests();
        // An unknown or missing crest name gives -1 from `FindIndex`; the clamp shows the first
        // crest instead.
        var cur = Math.Max(0, crests.FindIndex(c => c.Name == l.crest));
        // Cleared so no earlier page build's value counts as shown; `BuildCrestPanel` at the end
        // of this method sets it again.
        _shownCrest = null;
        _crestRow = MenuKit.AddIconOption(page, Loc.T("loadout.crest"), crests.Select(c => c.Display).ToArray(), cur, i =>
        {
            // Writes only on a real change, then rebuilds only if the panel shows another crest,
            // so repeated callbacks for the same crest do no work.
            if (_get().crest != crests[i].Name) _change(x => x.crest = crests[i].Name);
            if (_shownCrest != crests[i].Name)
            {
                BuildCrestPanel(page);
                // Health art is drawn with the loadout's crest, so the masks row must redraw after
                // the crest changes.
                if (_masksRow) _masksRow.RefreshMenuControls(); // masks move with the crest
            }
        }, (i, strip) =>
        {
            // A crest whose lookup fails simply gets no icon in its dial entry.
            var crest = ToolItemManager.GetCrestByName(crests[i].Name);
            var icon = crest ? crest.CrestSprite : null;
            if (icon) UiArt.AddImage(strip, "Icon", icon, UiArt.Fit(icon, new Vector2(80, 70)), new Vector2(-strip.sizeDelta.x / 2f + 45, 0));
        }, rowWidth: ListWidth);
        _belowCrest = MenuKit.AddButton(page, Loc.T("loadout.abilities"), openAbilities);
        // Builds the panel last, after `_belowCrest` exists, so the navigation links can reach it.
        BuildCrestPanel(page);
    }

    /// <summary>Rebuild the crest's art and its slot cells. They live on <see cref="MenuPage.Free"/>, cleared whenever
    /// that page is rebuilt, so nothing outlives a rebuild that would orphan <see cref="SlotButtons"/>.</summary>
    private static void BuildCrestPanel(MenuPage page)
    {
        // Both the free layer and `SlotButtons` are emptied together, so the list never holds
        // buttons from a panel that has been cleared.
        MenuKit.ClearFree(page);
        SlotButtons.Clear();
        // An unknown crest name falls back to the crest named "Hunter"; if that also fails, the
        // panel stays empty and `_shownCrest` keeps its old value.
        var crest = ToolItemManager.GetCrestByName(_get().crest) ?? ToolItemManager.GetCrestByName("Hunter");
        if (!crest) return;
        // This may be the fallback crest's name rather than the loadout's, so the crest dial's
        // next change still compares against the crest actually drawn.
        _shownCrest = crest.name;

        var panel = UiArt.AddRect(page.Free, "CrestPanel", new Vector2(700, 700), CrestPos);
        var sprite = crest.CrestSprite;
        var size = UiArt.Fit(sprite, new Vector2(756, CrestHeight));
        UiArt.AddImage(panel, "Crest", sprite, size, Vector2.zero, null);

        // Map the same sprite-local positions `ToolCrest` uses in the scene, scaled into the panel.
        var scale = sprite ? size.y / (sprite.rect.height / sprite.pixelsPerUnit) : 100f;
        // The sprite is drawn centred, while slot positions are measured from its pivot, so this
        // shifts them by the pivot's distance from the centre at display size.
        var offset = sprite ? (sprite.pivot - (sprite.rect.size / 2f)) / sprite.rect.size * size : Vector2.zero;

        for (var i = 0; i < crest.Slots.Length; i++)
        {
            // Copied per loop pass so each click and selection lambda captures its own index.
            var slotIndex = i;
            var slot = crest.Slots[i];
            var frame = StatArt.SlotFrame(slot.Type);
            var art = frame ? frame.rect.size / frame.pixelsPerUnit * scale : new Vector2(100, 100);
            // Caps the frame's diagonal at 150 units while keeping its proportions, so a large
            // frame sprite can't swamp the crest.
            art = Vector2.ClampMagnitude(art, 150);
            var pos = CrestPos + offset + slot.Position * scale;
            var cell = MenuKit.AddImageButton(page, page.Free, pos, art,
                () => OpenPicker(crest.name, slotIndex));
            cell.name = $"Slot{i}";
            UiArt.AddImage(cell.transform, "Frame", frame, art, Vector2.zero, StatArt.SlotColor(slot.Type));
            // A stored name that is unknown or of another slot type draws an empty cell.
            var tool = SlotTool(crest, slotIndex);
            if (tool) UiArt.AddImage(cell.transform, "Tool", tool.GetInventorySprite(ToolItem.IconVariants.Default), art * 0.72f, Vector2.zero);
            cell.OnSelected += _ => ShowSlotInfo(crest, slotIndex);
            SlotButtons.Add(cell);
        }
        // Placed 320 units below the crest centre, beneath the crest art.
        _slotInfo = MenuKit.AddLabel(page.Free, "", CrestPos + new Vector2(0, -320), new Vector2(760, 60), 38, TextAnchor.MiddleCenter);

        // Vesticrest tool slots: shown next to the chosen crest's own slots, and only when that crest may wear the
        // tools (the cursed crest may not).
        var cursed = GlobalSettings.Gameplay.CursedCrest;
        // Lists only the colours the loadout currently holds; with none held, no Vesticrest row or
        // label is drawn.
        var extras = VesticrestTypes.Where(t => _get().HasVesticrest(t)).ToList();
        // When no cursed crest is set, every crest shows the row.
        if (extras.Count > 0 && (!cursed || cursed.name != crest.name))
        {
            // Places the row 420 units below the crest centre, under the slot info label.
            var row = CrestPos.y - 270 - 150;
            var cellSize = new Vector2(104, 104);
            MenuKit.AddLabel(page.Free, Loc.T("loadout.vesticrest"),
                new Vector2(CrestPos.x - 120 - (extras.Count * 60), row), new Vector2(260, 50), 32, TextAnchor.MiddleRight);
            for (var n = 0; n < extras.Count; n++)
            {
                var type = extras[n];
                // The cell's future position in `SlotButtons`, carried through the picker so
                // cancelling or picking refocuses this cell.
                var index = SlotButtons.Count;
                // Centres the row on the crest with 124-unit steps: two cells land at -62 and +62,
                // one cell at 0.
                var pos = new Vector2(CrestPos.x + ((n - ((extras.Count - 1) / 2f)) * 124), row);
                var cell = MenuKit.AddImageButton(page, page.Free, pos, cellSize, () => OpenExtraPicker(crest.name, type, index));
                cell.name = "Vesticrest" + type;
                UiArt.AddImage(cell.transform, "Frame", StatArt.SlotFrame(type), cellSize, Vector2.zero, StatArt.SlotColor(type));
                var tool = ExtraTool(type);
                if (tool) UiArt.AddImage(cell.transform, "Tool", tool.GetInventorySprite(ToolItem.IconVariants.Default), cellSize * 0.72f, Vector2.zero);
                cell.OnSelected += _ => ShowExtraInfo(type);
                SlotButtons.Add(cell);
            }
        }

        // Consumes the remembered focus once and resets it, so a later rebuild such as a
        // Vesticrest dial change keeps the page's default focus.
        if (_returnFocusSlot >= 0 && _returnFocusSlot < SlotButtons.Count) page.Focus = SlotButtons[_returnFocusSlot];
        _returnFocusSlot = -1;
        // Links are only rebuilt while the screen is shown; an inactive page is linked later by
        // its own navigation.
        if (page.Screen.gameObject.activeInHierarchy) MenuKit.Relink(page); // done after the selectables exist
    }

    private static void ShowSlotInfo(ToolCrest crest, int slotIndex)
    {
        if (!_slotInfo) return;
        var tool = SlotTool(crest, slotIndex);
        // An empty or mismatched slot shows its type, so the player sees what kind of tool fits
        // there.
        _slotInfo.text = tool ? (string)tool.DisplayName : Loc.T("loadout.slot_empty", ("type", StatArt.TypeLabel(crest.Slots[slotIndex].Type)));
    }

    private static void ShowExtraInfo(ToolItemType type)
    {
        if (!_slotInfo) return;
        var tool = ExtraTool(type);
        _slotInfo.text = tool ? Loc.T("loadout.vesticrest_tool", ("tool", (string)tool.DisplayName))
            : Loc.T("loadout.vesticrest_empty", ("type", StatArt.TypeLabel(type)));
    }

    /// <summary>The tool worn in a Vesticrest tool slot, or null if empty or the tool no longer exists.</summary>
    private static ToolItem ExtraTool(ToolItemType type)
    {
        var name = _get().GetVesticrestTool(type);
        var tool = string.IsNullOrEmpty(name) ? null : ToolItemManager.GetToolByName(name);
        // Also rejects a stored name whose tool is of another colour, which then reads as empty
        // everywhere.
        return tool && tool.Type == type ? tool : null;
    }

    /// <summary>The tool actually worn in this slot, or null if empty — or if a newer build has since renamed the tool.</summary>
    private static ToolItem SlotTool(ToolCrest crest, int slotIndex)
    {
        var name = _get().GetSlot(crest.name, slotIndex);
        var tool = string.IsNullOrEmpty(name) ? null : ToolItemManager.GetToolByName(name);
        // The type check means a tool of the wrong kind recorded in a slot is neither drawn nor
        // counted as the picker's current tool.
        return tool && tool.Type == crest.Slots[slotIndex].Type ? tool : null;
    }

    /// <summary>The loadout page is a column of option rows with the crest panel beside it: each row left and
    /// right, the crest's own slots under the crest, and everything below them on one column.</summary>
    private static void NavigateLoadout(MenuPage page)
    {
        // Drops destroyed buttons so the links below never point at a removed cell.
        var slots = SlotButtons.Where(b => b).Cast<Selectable>().ToList();
        // Moving right from the crest dial or the Abilities button lands on the topmost slot; with
        // no slots that link is null.
        var highest = slots.OrderByDescending(s => s.transform.position.y).FirstOrDefault();
        var leftmost = slots.OrderBy(s => s.transform.position.x).FirstOrDefault();
        MenuKit.Link(_crestRow, null, null, null, highest ? highest : null);
        MenuKit.Link(_belowCrest, null, null, null, highest ? highest : null);

        // Inside the panel, moves go to the nearest cell in that direction; off the top falls back
        // to the crest dial, off the bottom to Abilities, and off the left to the crest dial.
        foreach (var s in slots)
        {
            MenuKit.Link(s,
                MenuKit.Nearest(s, slots, Vector2.up) ?? _crestRow,
                MenuKit.Nearest(s, slots, Vector2.down) ?? _belowCrest,
                MenuKit.Nearest(s, slots, Vector2.left) ?? _crestRow,
                // Nothing lies past the crest's own slots, but every selectable needs a direction.
                MenuKit.Nearest(s, slots, Vector2.right) ?? s);
        }

        var rows = new List<Selectable>(page.Rows.Where(r => r).Cast<Selectable>());
        // Rows that follow the Abilities button in page order; if that button is not among the
        // rows, this list is empty.
        var below = rows.SkipWhile(r => r != _belowCrest).Skip(1).ToList();
        var chain = new List<Selectable> { _belowCrest };
        chain.AddRange(below);
        // `ClearMenuActions` nulls Back's navigation through `OrderedActiveControls`, so the cycle below has to
        // stop at it rather than run through it.
        var back = page.HideBack ? null : page.Back;
        for (var i = 0; i < chain.Count; i++)
        {
            var s = chain[i];
            var up = i > 0 ? chain[i - 1] : null;
            // The chain's last entry leads down to Back, or to the first row when Back is hidden,
            // closing a loop through the column.
            var down = i < chain.Count - 1 ? chain[i + 1] : back ?? rows.FirstOrDefault();
            MenuKit.Link(s, up, down, null, null);
        }

        // Back closes the loop downward to the first row, and its right move enters the crest
        // panel at its leftmost cell.
        if (back) MenuKit.Link(back, chain[^1], rows.FirstOrDefault(), null, leftmost);
        // Moving up from the first row wraps to Back, or to the chain's end when Back is hidden.
        MenuKit.Link(rows.FirstOrDefault(), back ?? chain[^1], null, null, null);
    }

    private static void OpenPicker(string crestName, int slotIndex)
    {
        // The picker builds entirely from these fields, so they must be set before the page opens.
        _pickCrest = crestName;
        _pickSlot = slotIndex;
        // Clearing this marks a crest-slot pick; a leftover colour from an earlier Vesticrest pick
        // would make the picker fill the wrong slot.
        _pickExtra = null;
        MenuKit.Open(_pickerPage);
    }

    /// <summary>Open the Vesticrest picker for one of the worn colours' tool slots.</summary>
    private static void OpenExtraPicker(string crestName, ToolItemType type, int buttonIndex)
    {
        _pickCrest = crestName;
        _pickSlot = buttonIndex; // reused as the button to focus when this cancels
        _pickExtra = type;
        MenuKit.Open(_pickerPage);
    }

    /// <summary>Open a slot's picker directly, for the debug screenshot support: pages never open on their own.</summary>
    internal static void DebugOpenPicker(string crest, int slot) => OpenPicker(crest, slot);

    public static void BuildPicker(MenuPage page)
    {
        var crest = ToolItemManager.GetCrestByName(_pickCrest);
        if (!crest) return;
        // A Vesticrest pick uses its colour; otherwise the slot's type, and an out-of-range slot
        // index leaves the page empty.
        var type = _pickExtra ?? (_pickSlot >= 0 && _pickSlot < crest.Slots.Length ? crest.Slots[_pickSlot].Type : (ToolItemType?)null);
        if (type is null) return;

        SetTitle(page, _pickExtra.HasValue ? Loc.T("picker.title_vesticrest", ("type", StatArt.TypeLabel(type.Value))) : StatArt.TypeLabel(type.Value));
        // Every known tool of the matching type, in manager order; cell 0 is reserved for the
        // empty choice.
        var tools = ToolItemManager.GetAllTools().Where(t => t && t.Type == type).ToList();
        // Found so the grid can focus the current tool, or the empty cell when nothing is worn.
        var current = _pickExtra.HasValue ? ExtraTool(_pickExtra.Value) : SlotTool(crest, _pickSlot);
        // Tools this crest's other slots already wear, so a pick elsewhere can move rather than duplicate one.
        // The slot being filled is left out, unless it is a Vesticrest's, whose index names no crest slot.
        var usedElsewhere = new HashSet<string>(Enumerable.Range(0, crest.Slots.Length)
            .Where(i => _pickExtra.HasValue || i != _pickSlot).Select(i => _get().GetSlot(crest.name, i))
            .Concat(VesticrestTypes.Where(t => t != _pickExtra).Select(t => _get().GetVesticrestTool(t)))
            .Where(n => !string.IsNullOrEmpty(n)));

        // For 12 tools, count is 13, giving 8 columns and 2 rows.
        var count = tools.Count + 1; // plus an empty cell
        var cols = Math.Min(8, count);
        // Ceiling division: 13 cells over 8 columns gives (13 + 7) / 8 = 2 rows.
        var rows = (count + cols - 1) / cols;
        var frame = StatArt.SlotFrame(type.Value);

        // Name and description sit under the grid, lower the more rows it has.
        var top = 300f;
        // With 2 rows the name label sits at 300 - 240 - 30 = 30 and the description at -75.
        var name = MenuKit.AddLabel(page.Free, "", new Vector2(0, top - (rows * 120) - 30), new Vector2(1400, 60), 44, TextAnchor.MiddleCenter);
        var desc = MenuKit.AddLabel(page.Free, "", new Vector2(0, top - (rows * 120) - 135), new Vector2(1300, 130), 30, TextAnchor.UpperCenter);

        for (var i = 0; i < count; i++)
        {
            var column = i % cols;
            var row = i / cols;
            // Only the last row can be short: with 13 cells its row holds 5, and the offset
            // `(column - 2) * 120` centres those 5 cells.
            var inRow = Math.Min(cols, count - (row * cols));
            var pos = new Vector2(((column - ((inRow - 1) / 2f)) * 120), top - (row * 120));
            var tool = i == 0 ? null : tools[i - 1];
            var cellButton = MenuKit.AddImageButton(page, page.Free, pos, new Vector2(106, 106),
                () => Pick(crest, tool));

            var ring = StatArt.SlotColor(type.Value);
            // The empty cell's frame is faded, marking it apart from real tools.
            if (!tool) ring.a *= Dim.a;
            UiArt.AddImage(cellButton.transform, "Frame", frame, new Vector2(106, 106), Vector2.zero, ring);
            if (tool) UiArt.AddImage(cellButton.transform, "Tool", tool.GetInventorySprite(ToolItem.IconVariants.Default), new Vector2(86, 86), Vector2.zero,
                usedElsewhere.Contains(tool.name) ? Taken : Color.white);

            cellButton.OnSelected += _ =>
            {
                name.text = tool ? (string)tool.DisplayName : Loc.T("picker.empty");
                // A tool worn elsewhere in this crest gets a note first, since picking it moves it
                // out of its other slot.
                desc.text = tool ? (usedElsewhere.Contains(tool.name) ? Loc.T("picker.moved") + "\n" : "") + (string)tool.Description : Loc.T("picker.leave_empty");
            };

            // When nothing is worn, `current` is null and matches only cell 0, the empty cell.
            if (tool == current) page.Focus = cellButton;
        }
    }

    /// <summary>Links the picker; rebuilt with the grid, so it can't be declared once.</summary>
    private static void NavigatePicker(MenuPage page)
    {
        // Picker cells are the page's free selectables, rebuilt with each grid, so links are
        // recomputed on every navigation.
        var cells = page.FreeSelectables.Where(s => s).ToList();
        foreach (var s in cells)
        {
            // Leaving the grid vertically goes to Back; at the left or right edge the cell links
            // to itself and focus stays put.
            MenuKit.Link(s,
                MenuKit.Nearest(s, cells, Vector2.up) ?? page.Back, MenuKit.Nearest(s, cells, Vector2.down) ?? page.Back,
                MenuKit.Nearest(s, cells, Vector2.left) ?? s, MenuKit.Nearest(s, cells, Vector2.right) ?? s);
        }
        // Back leads up to the last cell, and down or right to the first, so the grid and Back
        // form a loop.
        if (cells.Count > 0) MenuKit.Link(page.Back, cells[^1], cells[0], null, cells[0]);
    }

    /// <summary>Put <paramref name="tool"/> in the slot (or clear it). A tool worn elsewhere in the same crest leaves
    /// that slot, so nothing doubles up.</summary>
    private static void Pick(ToolCrest crest, ToolItem tool)
    {
        // Clearing and setting happen in one mutation so the tool is never worn twice at any point
        // between edits.
        _change(l =>
        {
            // A tool worn anywhere in this crest — any slot, or a Vesticrest — leaves the others, so
            // nothing doubles up. A tool used by another crest is untouched.
            if (tool)
            {
                // Removes the tool from every slot of this crest, including the target slot,
                // before it is written back below.
                for (var i = 0; i < crest.Slots.Length; i++) if (l.GetSlot(crest.name, i) == tool.name) l.SetSlot(crest.name, i, "");
                // Also clears any Vesticrest slot that wears it, since those count as part of the
                // same crest here.
                foreach (var t in VesticrestTypes) if (l.GetVesticrestTool(t) == tool.name) l.SetVesticrestTool(t, "");
            }

            // Choosing the empty cell passes a null tool, which skips the clearing above and
            // stores an empty name.
            if (_pickExtra is { } extra) l.SetVesticrestTool(extra, tool ? tool.name : "");
            else l.SetSlot(crest.name, _pickSlot, tool ? tool.name : "");
        });
        // Saved so the crest panel, when rebuilt, refocuses the button the picker was opened from.
        _returnFocusSlot = _pickSlot;
        MenuKit.Open(_loadoutPage);
    }

    /// <summary>Called when a picker's Back closes it: remember which button to focus before the pick is cleared.</summary>
    public static void OnPickerBack() => _returnFocusSlot = _pickSlot;

    /// <summary>Mask/spool cells: filled for what you've got, dimmed for what you'd still have to earn.</summary>
    private static void DrawRepeated(RectTransform strip, Sprite icon, int count, int max, Vector2 size, float spacing)
    {
        // Draws every possible icon and brightens those below the count: 7 masks of 10 draws 7
        // white and 3 dimmed icons.
        for (var i = 0; i < max; i++)
        {
            // The first icon's left edge sits on the strip's left edge, with icons `spacing` units
            // apart; the icon may be null when no art exists.
            UiArt.AddImage(strip, "Icon" + i, icon, size,
                new Vector2((size.x / 2f) + (i * spacing) - (strip.sizeDelta.x / 2f), 0), i < count ? Color.white : Dim);
        }
    }

    /// <summary>Needle and tool pouch: one icon, and one pip per level.</summary>
    private static void DrawLevel(RectTransform strip, Sprite icon, int level, int max, bool rotateIcon = false)
    {
        // The strip's left edge; the icon is placed 34 units in and pips start 100 units in, 40
        // apart.
        var left = -strip.sizeDelta.x / 2f;
        var art = UiArt.AddImage(strip, "Icon", icon, UiArt.Fit(icon, rotateIcon ? new Vector2(64, 100) : new Vector2(64, 64)), new Vector2(left + 34, 0));
        // Tilt the needle.
        if (rotateIcon) art.rectTransform.localEulerAngles = new Vector3(0, 0, -45);
        var pip = StatArt.Pip;
        for (var i = 0; i < max; i++)
        {
            // Pips below the level are bright: level 2 of 4 gives two white and two dimmed pips.
            UiArt.AddImage(strip, "Pip" + i, pip, new Vector2(30, 30),
                new Vector2(left + 100 + (i * 40), 0), i < level ? Color.white : Dim);
        }
    }

    /// <summary>
    /// Inclusive bounds as text: `Range(5, 10)` gives the six labels "5" to "10".
    /// </summary>
    private static string[] Range(int min, int max) => [.. Enumerable.Range(min, max - min + 1).Select(v => v.ToString())];

    private static void SetTitle(MenuPage page, string title) => MenuKit.SetTitle(page, title);

    public static List<(string Name, string Display)> Crests()
    {
        // Hidden crests are left out, so the crest dial never offers them.
        var crests = ToolItemManager.GetAllCrests().Where(c => c && !c.IsHidden).ToList();
        var list = new List<(string, string)>();
        var seen = new Dictionary<string, int>();
        foreach (var c in crests)
        {
            var display = (string)c.DisplayName;
            // Counts how often each display name has appeared so far, so crests sharing a name
            // stay distinguishable.
            seen[display] = seen.TryGetValue(display, out var n) ? n + 1 : 1;
            // The first crest with a name keeps it unchanged; later ones gain a run of I's equal
            // to their count, so the second becomes "Name II" and the third "Name III".
            list.Add((c.name, seen[display] == 1 ? display : display + " " + new string('I', seen[display])));
        }
        return list;
    }
}
