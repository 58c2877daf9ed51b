/*
 * Two menu pages share this static state: an editor for the Custom mode's boss order and a
 * single-boss picker. Init or InitPicker must run before the matching Build, because building
 * reads the settings and pick delegates they store. Every change clears the page's free area,
 * refills OrderButtons and CatalogButtons, and then relinks navigation through Navigate or
 * NavigatePicker. The initial build skips the relink and the focus step. _tab is shared by both
 * pages, so the act chosen in one page is the act the other page opens on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Menu
{
    /// <summary>
    /// Full-screen editor for the Custom mode's boss order. Left column is the ordered
    /// run; right column is the full boss catalogue, switched by act tabs. Click a catalogue
    /// boss to append it to the run; click a boss in the run to remove it. The order
    /// paginates at 22 per page with a pager under the order, because a long run is
    /// taller than the screen.
    /// </summary>
    internal static class CustomOrderPage
    {
        /// <summary>
        /// Translucent white applied to the text and icon of any boss that BossCatalog.IsPlayable
        /// rejects.
        /// </summary>
        private static readonly Color Unmapped = new Color(1f, 1f, 1f, 0.35f);

        private const float RowHeight = 34f;
        /// <summary>
        /// Y of the column headers' baseline: headers and the tab row sit 45 above it, and the
        /// first list row sits 20 below it.
        /// </summary>
        private const float Top = 330f;
        private const int PerPage = 22;

        private static readonly Vector2 OrderCol = new Vector2(-560f, 0f);
        private static readonly Vector2 CatalogCol = new Vector2(380f, 0f);

        /// <summary>
        /// Read again on every use rather than cached, so each rebuild sees the list the delegate
        /// returns at that moment; _save runs after every add and remove.
        /// </summary>
        private static Func<RunSettings> _settings;
        private static Action _save;

        /// <summary>
        /// A new array of localized labels is built on each read, and its length of three bounds
        /// _tab.
        /// </summary>
        private static string[] ActTabs => new[] { 1, 2, 3 }
            .Select(n => Loc.T("list.act_n", ("n", n))).ToArray();
        /// <summary>
        /// Zero-based act index: catalogue rows are filtered to act _tab + 1.
        /// </summary>
        private static int _tab;
        private static int _orderPage;
        /// <summary>
        /// Consumed once by Build and then reset to zero, so a normal Build after a debug one opens
        /// on the first page.
        /// </summary>
        private static int _debugOrderPage;

        /// <summary>Test hook: show an act, and the order, from the start.</summary>
        internal static int DebugTab { set => _tab = Mathf.Clamp(value, 0, ActTabs.Length - 1); }
        internal static int DebugOrderPage { set => _debugOrderPage = value; }
        internal static IReadOnlyList<Selectable> DebugCatalog => CatalogButtons;
        internal static IReadOnlyList<Selectable> DebugOrder => OrderButtons;
        internal static Selectable DebugPager => _pager;
        internal static int DebugPage => _orderPage;
        /// <summary>
        /// Calls the settings delegate, so it needs Init to have run.
        /// </summary>
        internal static int DebugOrderCount => _settings().customOrder.Count;
        private static MenuOptionHorizontal _tabRow;
        private static MenuOptionHorizontal _pager;

        /// <summary>
        /// Only stores the delegates and the navigation hook; no UI is created until Build.
        /// </summary>
        public static void Init(MenuPage page, Func<RunSettings> settings, Action save)
        {
            _settings = settings;
            _save = save;
            page.Navigate = Navigate;
        }

        /// <summary>
        /// Puts the act tab row above the catalogue column, then fills both columns.
        /// </summary>
        public static void Build(MenuPage page)
        {
            // Keeps _tab inside 0..2 whatever value it was left holding.
            _tab = Mathf.Clamp(_tab, 0, ActTabs.Length - 1);
            // Rebuild clamps this value to the real page count, so an out-of-range debug page
            // shows the last page.
            _orderPage = _debugOrderPage;
            _debugOrderPage = 0;

            page.Content.anchoredPosition = new Vector2(CatalogCol.x, Top + 45f);
            page.Content.sizeDelta = new Vector2(700f, 80f);
            _tabRow = MenuKit.AddOption(page, Loc.T("custom.add_from"), ActTabs, _tab,
                i =>
                {
                    // Reselecting the shown act does nothing; a rebuild is done only while the
                    // screen is active.
                    if (_tab == i) return;
                    _tab = i;
                    if (page.Screen.gameObject.activeInHierarchy) Rebuild(page);
                });
            Rebuild(page, initial: true);
        }

        /// <summary>
        /// Tells Rebuild which control to select once it finishes; Keep selects nothing.
        /// </summary>
        private enum Focus { Keep, Order, Catalog, Pager }

        private static readonly List<Selectable> OrderButtons = new List<Selectable>();
        private static readonly List<Selectable> CatalogButtons = new List<Selectable>();

        // PAGER

        private static int PageCount => Math.Max(1, (_settings().customOrder.Count + PerPage - 1) / PerPage);

        // BOSS PICKER

        private static Func<string> _picked;
        private static Action<string> _pick;
        private static readonly Vector2 PickerCol = new Vector2(0f, 0f);

        public static void InitPicker(MenuPage page, Func<string> picked, Action<string> pick)
        {
            _picked = picked;
            _pick = pick;
            page.Navigate = NavigatePicker;
        }

        /// <summary>
        /// Opens on the act of the currently picked boss when that act is 1 to 3; otherwise the
        /// last shown act is kept.
        /// </summary>
        public static void BuildPicker(MenuPage page)
        {
            var current = BossCatalog.Get(_picked());
            if (current != null && current.act >= 1 && current.act <= ActTabs.Length)
                _tab = current.act - 1;
            _tab = Mathf.Clamp(_tab, 0, ActTabs.Length - 1);

            page.Content.anchoredPosition = new Vector2(PickerCol.x, Top + 45f);
            page.Content.sizeDelta = new Vector2(560f, 80f);
            _tabRow = MenuKit.AddOption(page, Loc.T("list.act"), ActTabs, _tab,
                i =>
                {
                    if (_tab == i) return;
                    _tab = i;
                    if (page.Screen.gameObject.activeInHierarchy) RebuildPicker(page);
                });
            RebuildPicker(page, initial: true);
        }

        /// <summary>
        /// OrderButtons and _pager are cleared as well, so no references to the editor's controls
        /// stay alive while the picker is built.
        /// </summary>
        private static void RebuildPicker(MenuPage page, bool initial = false)
        {
            MenuKit.ClearFree(page);
            OrderButtons.Clear();
            CatalogButtons.Clear();
            _pager = null;

            var current = _picked();
            var bosses = BossCatalog.All.Where(b => b.act == _tab + 1).ToList();
            for (int i = 0; i < bosses.Count; i++)
            {
                var boss = bosses[i];
                // Declared before the call so the click lambda can capture the button it belongs
                // to.
                MenuButton button = null;
                var label = boss.mandatory ? BossCatalog.DisplayName(boss) : Loc.T("list.optional", ("boss", BossCatalog.DisplayName(boss)));
                button = MenuKit.AddTextButton(page, page.Free, PickerCol + new Vector2(0f, Top - 20f - i * RowHeight),
                    new Vector2(620f, RowHeight), label, 28, () => Pick(page, boss, button));
                Tint(button, boss);
                // The current pick is coloured after Tint, so it shows MaxColor even when it is
                // unplayable.
                if (boss.id == current)
                {
                    var t = button.GetComponentInChildren<Text>(true);
                    if (t) t.color = MenuKit.MaxColor;
                    if (initial) page.Focus = button;
                }
                CatalogButtons.Add(button);
            }
            // A tab switch replaces every button, so navigation has to be linked again.
            if (!initial) MenuKit.Relink(page);
        }

        private static void Pick(MenuPage page, BossDef boss, MenuButton button)
        {
            // An unplayable boss cannot be picked; the cursor stays on it and the page stays open.
            if (!BossCatalog.IsPlayable(boss)) { MenuKit.Select(button); return; }
            _pick(boss.id);
            MenuKit.GoBack(page);
        }

        /// <summary>
        /// Chains the tab row, each boss and Back into a vertical loop, so moving down from Back
        /// wraps to the tab row; each boss's remaining two targets point to itself.
        /// </summary>
        private static void NavigatePicker(MenuPage page)
        {
            var shown = CatalogButtons.Where(b => b).ToList();
            for (int i = 0; i < shown.Count; i++)
                MenuKit.Link(shown[i],
                    i > 0 ? shown[i - 1] : _tabRow,
                    i < shown.Count - 1 ? shown[i + 1] : page.Back,
                    shown[i], shown[i]);
            MenuKit.Link(_tabRow, page.Back, shown.FirstOrDefault() ?? page.Back);
            MenuKit.Link(page.Back, shown.LastOrDefault() ?? _tabRow, _tabRow);
        }

        /// <summary>
        /// at is an absolute order index for Focus.Order and a catalogue row for Focus.Catalog.
        /// </summary>
        private static void Rebuild(MenuPage page, Focus focus = Focus.Keep, int at = 0, bool initial = false)
        {
            MenuKit.ClearFree(page);
            OrderButtons.Clear();
            CatalogButtons.Clear();
            _pager = null;
            var settings = _settings();
            var pages = PageCount;
            // Pulls the page back after the order shrinks, e.g. page 1 of an order cut to 10
            // entries becomes page 0.
            _orderPage = Mathf.Clamp(_orderPage, 0, pages - 1);
            var start = _orderPage * PerPage;

            MenuKit.AddLabel(page.Free, Loc.T("custom.run_order", ("n", settings.customOrder.Count)),
                OrderCol + new Vector2(0f, Top + 45f), new Vector2(520f, 50f), 40);
            if (settings.customOrder.Count == 0)
            {
                var empty = MenuKit.AddLabel(page.Free, Loc.T("custom.empty"), OrderCol + new Vector2(0f, Top - 20f),
                    new Vector2(520f, 40f), 30);
                // Lets the empty-order hint run past the 520-wide box instead of wrapping.
                empty.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            for (int i = start; i < Math.Min(settings.customOrder.Count, start + PerPage); i++)
            {
                // Copied so that each click lambda removes its own entry, not the loop's final
                // value.
                int index = i;
                var boss = BossCatalog.Get(settings.customOrder[i]);
                // Numbering is absolute, so the first row on the second page reads "23."; ids that
                // are not in the catalogue show as the raw id.
                var label = $"{i + 1}. {(boss != null ? BossCatalog.DisplayName(boss) : settings.customOrder[i])}";
                var button = MenuKit.AddTextButton(page, page.Free, OrderCol + new Vector2(0f, Top - 20f - (i - start) * RowHeight),
                    new Vector2(520f, RowHeight), label, 28, () => Remove(page, index));
                Tint(button, boss);
                OrderButtons.Add(button);
            }

            // With a single page no pager exists, and _pager stays null; Navigate and Focus.Pager
            // both handle that case.
            if (pages > 1)
                _pager = MenuKit.AddFreeOption(page, page.Free, OrderCol + new Vector2(0f, -450f), 520f,
                    Loc.T("common.page"),
                    Enumerable.Range(1, pages).Select(p => Loc.T("common.page_n", ("n", p), ("total", pages))).ToArray(),
                    _orderPage, p =>
                    {
                        if (_orderPage == p) return;
                        _orderPage = p;
                        // next frame, so the click that raised this does not also land
                        // a pick on whatever button is under the cursor afterwards
                        Plugin.Instance.StartCoroutine(NextFrame(() =>
                        {
                            if (page.Screen.gameObject.activeInHierarchy) Rebuild(page, Focus.Pager);
                        }));
                    }, 200f);

            // Same act filter as the picker, so both pages list the same bosses for a tab.
            var catalog = BossCatalog.All.Where(b => b.act == _tab + 1).ToList();
            for (int i = 0; i < catalog.Count; i++)
            {
                var boss = catalog[i];
                // Captured so that Add can put the cursor back on the same catalogue row and
                // repeated presses keep appending that boss.
                int row = i;
                var label = boss.mandatory ? BossCatalog.DisplayName(boss) : Loc.T("list.optional", ("boss", BossCatalog.DisplayName(boss)));
                var button = MenuKit.AddTextButton(page, page.Free, CatalogCol + new Vector2(0f, Top - 20f - i * RowHeight),
                    new Vector2(620f, RowHeight), label, 28, () => Add(page, boss.id, row));
                Tint(button, boss);
                CatalogButtons.Add(button);
            }
            // The initial build returns before relinking or selecting anything.
            if (initial) return;
            MenuKit.Relink(page);
            switch (focus)
            {
                case Focus.Order:
                    if (OrderButtons.Count > 0)
                    {
                        // Turns the absolute index into a row on this page, e.g. at 30 with start
                        // 22 selects row 8.
                        MenuKit.Select(OrderButtons[Mathf.Clamp(at - start, 0, OrderButtons.Count - 1)]);
                        break;
                    }
                    // When the order is empty, focus falls to the catalogue row, or to the tab row
                    // if that act has no bosses.
                    MenuKit.Select(CatalogButtons.Count > 0 ? CatalogButtons[Mathf.Clamp(at, 0, CatalogButtons.Count - 1)] : _tabRow);
                    break;
                case Focus.Catalog:
                    MenuKit.Select(CatalogButtons.Count > 0 ? CatalogButtons[Mathf.Clamp(at, 0, CatalogButtons.Count - 1)] : _tabRow);
                    break;
                case Focus.Pager:
                    // The pager may be gone when the page count fell to one; the last order row,
                    // and then the tab row, take its place.
                    MenuKit.Select(_pager ? _pager : OrderButtons.LastOrDefault() ?? _tabRow);
                    break;
            }
        }


        /// <summary>
        /// Waits one frame, then runs the action.
        /// </summary>
        private static IEnumerator NextFrame(Action action)
        {
            yield return null;
            action();
        }


        /// <summary>The catalogue reads its mapping status at a glance: unplayable bosses are greyed.</summary>
        private static void Tint(MenuButton b, BossDef boss)
        {
            var t = b.GetComponentInChildren<Text>(true);
            var unplayable = !BossCatalog.IsPlayable(boss);
            if (t && unplayable) t.color = Unmapped;

            // push the text right to make room for the icon on the left
            if (!t) return;
            // Moves the text's left edge 42 units right to make room for a 32-unit icon centred 16
            // units in from the button's left edge.
            t.rectTransform.offsetMin = new Vector2(42f, t.rectTransform.offsetMin.y);
            var art = BossCatalog.Icon(boss);
            var size = ((RectTransform)b.transform).sizeDelta;
            if (art) UiArt.AddImage(b.transform, "Icon", art, UiArt.Fit(art, new Vector2(IconSize, IconSize)),
                new Vector2(-size.x / 2f + 16f, 0f), unplayable ? Unmapped : Color.white);
        }
        private const float IconSize = 32f;

        private static void Add(MenuPage page, string id, int row)
        {
            _settings().customOrder.Add(id);
            _save();
            // the boss lands on the last page
            _orderPage = PageCount - 1;
            // Adding jumps the order to its last page so the new entry is visible, while focus
            // stays on the catalogue.
            Rebuild(page, Focus.Catalog, row);
        }

        private static void Remove(MenuPage page, int index)
        {
            var settings = _settings();
            // Ignores any index that no longer falls inside the list.
            if (index < 0 || index >= settings.customOrder.Count) return;
            settings.customOrder.RemoveAt(index);
            _save();
            if (settings.customOrder.Count == 0) { Rebuild(page, Focus.Catalog); return; }
            // Selects the entry that moved into the removed slot, or the new last entry, e.g.
            // removing index 22 of 23 leaves next = 21 on page 0.
            int next = Math.Min(index, settings.customOrder.Count - 1);
            _orderPage = next / PerPage;
            Rebuild(page, Focus.Order, next);
        }

        /// <summary>
        /// Order rows chain vertically from Back down to the pager, or to Back when there is no
        /// pager; catalogue rows chain from the tab row down to Back. Each row's last target
        /// crosses to the same-numbered row in the other column, clamped to that column's length.
        /// </summary>
        private static void Navigate(MenuPage page)
        {
            // Unity's bool conversion drops buttons that have already been destroyed.
            var ord = OrderButtons.Where(b => b).ToList();
            var cat = CatalogButtons.Where(b => b).ToList();
            // the pager sits beneath the order column, above Back
            Selectable pager = _pager ? _pager : null;
            var orderExit = pager ?? page.Back;
            for (int i = 0; i < ord.Count; i++)
                MenuKit.Link(ord[i],
                    i > 0 ? ord[i - 1] : page.Back,
                    i < ord.Count - 1 ? ord[i + 1] : orderExit,
                    ord[i], cat.Count > 0 ? cat[Mathf.Min(i, cat.Count - 1)] : _tabRow);
            for (int i = 0; i < cat.Count; i++)
                MenuKit.Link(cat[i],
                    i > 0 ? cat[i - 1] : _tabRow,
                    i < cat.Count - 1 ? cat[i + 1] : page.Back,
                    ord.Count > 0 ? ord[Mathf.Min(i, ord.Count - 1)] : cat[i], cat[i]);
            // The tab row leads down to the first catalogue boss, or to the first order entry when
            // the act is empty.
            MenuKit.Link(_tabRow, page.Back, cat.FirstOrDefault() ?? ord.FirstOrDefault() ?? page.Back);
            if (pager) MenuKit.Link(pager, ord.LastOrDefault() ?? page.Back, page.Back);
            // Back is the hub: going up leads to the nearest control above it, and going down
            // wraps to the top of the order.
            MenuKit.Link(page.Back, pager ?? ord.LastOrDefault() ?? cat.LastOrDefault() ?? _tabRow,
                ord.FirstOrDefault() ?? _tabRow,
                null, cat.LastOrDefault());
        }
    }
}
