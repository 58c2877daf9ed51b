/*
 * Shows the stored run history in pages of ten buttons; each button passes its RunSummary to the
 * callback given to Init. Build reloads the history from storage and adds a page selector, then
 * Draw fills the free area with rows for the current page. ModeLabel and Outcome are public
 * formatters that build each row's mode and result text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossRush.Run;
using UnityEngine;

namespace BossRush.Menu
{
    /// <summary>Past runs, newest first, ten to a page. Opening one shows its boss timings.</summary>
    internal static class HistoryPage
    {
        private const int PerPage = 10;
        private const float RowHeight = 54f;

        /// <summary>
        /// Kept between builds and clamped again each time, so the view stays on the same page
        /// unless the history shrinks.
        /// </summary>
        private static int _page;

        private static Action<RunSummary> _open;

        /// <summary>Opening a run does not belong to this page; the menu wires it.</summary>
        public static void Init(Action<RunSummary> open) => _open = open;
        /// <summary>
        /// Replaced on every Build, so a reopened page shows runs saved since it was last built.
        /// </summary>
        private static List<RunSummary> _runs = new List<RunSummary>();

        public static void Build(MenuPage page)
        {
            _runs = BossRushStorage.LoadHistory();

            // Ceiling division with a floor of one, e.g. 25 runs give 3 pages and no runs give 1
            // page.
            int pages = Math.Max(1, (_runs.Count + PerPage - 1) / PerPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);

            // centred, right under the title
            page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -420f);
            page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 70f);

            // A page selector appears only when there is more than one page; its change redraws
            // only while the screen is active.
            if (pages > 1)
                MenuKit.AddOption(page, Loc.T("common.page"),
                    Enumerable.Range(1, pages).Select(i => Loc.T("common.page_n", ("n", i), ("total", pages))).ToArray(),
                    _page, i =>
                {
                    if (_page == i) return;
                    _page = i;
                    if (page.Screen.gameObject.activeInHierarchy) Draw(page);
                });

            Draw(page, initial: true);
        }

        private static void Draw(MenuPage page, bool initial = false)
        {
            MenuKit.ClearFree(page);

            if (_runs.Count == 0)
                MenuKit.AddLabel(page.Free, Loc.T("history.empty"), new Vector2(0f, 330f), new Vector2(1500f, 50f), 32);

            // i is the row number within the current page, which sets the row's height on screen
            // and picks the initial focus.
            foreach (var (r, i) in _runs.Skip(_page * PerPage).Take(PerPage).Select((r, i) => (r, i)))
            {
                int bosses = r.bosses.Count(b => b.cleared);
                // Runs with no recorded boss total fall back to the number of boss entries.
                int total = r.bossesTotal > 0 ? r.bossesTotal : r.bosses.Count;
                var label = $"{r.finishedLocal}    {ModeLabel(r)}    {Outcome(r)}    {bosses}/{total}    {RunStats.FormatTime(r.fightTime)}"
                            + (r.difficulty != null && !r.difficulty.Normal() ? "    " + r.difficulty.Describe() : "");
                var button = MenuKit.AddTextButton(page, page.Free, new Vector2(0f, 330f - i * RowHeight),
                    new Vector2(1500f, RowHeight), label, 30, () => _open?.Invoke(r));
                if (i == 0 && initial) page.Focus = button;
            }
            if (!initial) MenuKit.Relink(page);
        }

        public static string ModeLabel(RunSummary r)
        {
            if (r.mode == RushMode.Single && r.bosses.Count > 0)
                return Loc.T("history.single", ("boss", BossCatalog.NameOf(r.bosses[0].id, r.bosses[0].name)));
            return RunPlan.ModeName(r.mode);
        }

        public static string Outcome(RunSummary r)
        {
            // An empty outcome is read from the completed flag.
            if (string.IsNullOrEmpty(r.outcome)) return Loc.T(r.completed ? "outcome.cleared" : "outcome.unfinished");
            // A death names the killer only when diedTo is recorded.
            if (r.outcome == "Died" && !string.IsNullOrEmpty(r.diedTo))
                return Loc.T("outcome.died_to", ("boss", DiedTo(r)));
            // Unknown outcomes fall back to the raw stored string.
            return Loc.TOr("outcome." + r.outcome.ToLowerInvariant(), r.outcome);
        }

        /// <summary>The name of the boss that killed you, in the run's own language.</summary>
        private static string DiedTo(RunSummary r)
        {
            var last = r.bosses.LastOrDefault();
            // The catalogue name is used only when the last boss's recorded name equals diedTo;
            // otherwise the stored string is returned.
            return last != null && last.name == r.diedTo ? BossCatalog.NameOf(last.id, r.diedTo) : r.diedTo;
        }
    }
}
