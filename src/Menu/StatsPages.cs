/*
 * Builds the end-of-run report pages from a RunSummary kept in static state. Show stores the
 * summary, resets paging and opens the totals page. BuildTotals and BuildBosses then fill their
 * pages, loading the stored summary when none was handed in. BuildTotals remembers the boss page
 * so its button can open it, and the boss page's page picker redraws the table in place through
 * DrawTable. Both pages end with notes on resumes, skips and debug aids, which Notes phrases
 * either as run totals or as per-boss lists.
 */
using System.Collections.Generic;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BossRush.Menu
{
    /// Shrinks a label's font until its text fits the given width.
    internal sealed class FitText : MonoBehaviour
    {
        /// <summary>
        /// Supplies the target width each frame. While it is unset the component does nothing, and
        /// a width of zero or less means no limit.
        /// </summary>
        public System.Func<float> Width;
        private Text _text;
        /// <summary>
        /// The size the label is reset to before each measurement, captured from whatever size was
        /// set from outside.
        /// </summary>
        private int _baseSize;
        private string _lastText;
        private Font _lastFont;

        private void LateUpdate()
        {
            if (!_text) _text = GetComponent<Text>();
            if (!_text || Width == null) return;

            float width = Width();
            // Our own resize sets fontSize, so keying on the text and its font too
            // is what keeps this from re-running a layout pass every frame.
            if (_text.fontSize == _appliedSize && _text.text == _lastText
                && _text.font == _lastFont && Mathf.Abs(width - _lastWidth) < 0.5f) return;

            // A size other than the one last applied here was set from outside, so it becomes the
            // new base; the -1 start value makes the first pass capture it.
            if (_text.fontSize != _appliedSize) _baseSize = _text.fontSize;
            _lastText = _text.text;
            _lastFont = _text.font;
            _lastWidth = width;

            // Measuring at the base size lets the text grow back when the width widens or the text
            // shortens.
            _text.fontSize = _baseSize;
            float natural = _text.preferredWidth;
            // The size is scaled by the width ratio and floored, but never below 14. Base 30 with
            // text 300 wide in a width of 200 gives 20; in a width of 60 it gives 14 rather than
            // 6.
            if (width > 0 && natural > width)
                _text.fontSize = Mathf.Max(14, Mathf.FloorToInt(_baseSize * width / natural));
            // Recorded so the next frame can tell this size apart from one set elsewhere.
            _appliedSize = _text.fontSize;
        }

        /// <summary>
        /// Both start at -1, so the first frame never matches the cached state.
        /// </summary>
        private int _appliedSize = -1;
        private float _lastWidth = -1;
    }

    /// <summary>
    /// Scales this control up while the event system has it selected, and back to normal size
    /// otherwise.
    /// </summary>
    internal class SelectGrow : MonoBehaviour
    {
        private float _scale = 1f;
        private const float Selected = 1.18f;

        private void Update()
        {
            EventSystem current = EventSystem.current;
            bool selected = current && current.currentSelectedGameObject == gameObject;
            // Unscaled time keeps the effect running while the game is paused; at 2 units a
            // second, going from 1 to 1.18 takes 0.09 seconds.
            _scale = Mathf.MoveTowards(_scale, selected ? Selected : 1f, Time.unscaledDeltaTime * 2f);
            transform.localScale = new Vector3(_scale, _scale, 1f);
        }
    }

    /// Shows the finished report: a totals sheet, then a boss-by-boss breakdown.
    internal static class StatsPages
    {
        /// <summary>
        /// Bosses shown per table page; this also sets how many pages the picker offers.
        /// </summary>
        private const int PerPage = 12;
        /// <summary>
        /// Vertical step between rows on both pages.
        /// </summary>
        private const float RowHeight = 46f;

        /// <summary>
        /// Shared by both pages and by the paging callback. The selected table page survives
        /// redraws, but Show and the per-boss button reset it to the first page.
        /// </summary>
        private static RunSummary _summary;
        private static int _page;
        /// <summary>
        /// Set by BuildTotals; the per-boss button opens it.
        /// </summary>
        private static MenuPage _bossPage;

        /// <summary>
        /// Stores the summary and resets to the first table page before opening, so both builders
        /// read this run.
        /// </summary>
        public static void Show(RunSummary summary, MenuPage totalsPage)
        {
            _summary = summary;
            _page = 0;
            MenuKit.Open(totalsPage);
        }

        /// One line per key across the whole run.
        public static void BuildTotals(MenuPage page, MenuPage bossPage)
        {
            _bossPage = bossPage;
            // Without a summary from Show, the stored one is loaded; if there is none, the page is
            // left empty.
            RunSummary s = _summary ?? BossRushStorage.LoadSummary();
            if (s == null) return;

            // Caches a loaded summary so the boss page and its redraws use the same one.
            _summary = s;
            // Speedrun time is the run's fight time when above zero, otherwise the sum of boss
            // times. Cleared counts every entry when the run completed, over bossesTotal, or over
            // the entry count when bossesTotal is zero. Three entries, two cleared, bossesTotal 10
            // and not completed shows 2/10.
            List<BossStats> bosses = s.bosses;
            // A summary without difficulty settings is described with defaults.
            DifficultySettings difficulty = s.difficulty ?? new DifficultySettings();
            (string, string)[] rows =
            {
                ("stats.mode", HistoryPage.ModeLabel(s)),
                ("stats.result", HistoryPage.Outcome(s)),
                ("stats.death_mode", Loc.T(s.permadeath ? "stats.death_mode.permadeath" : "stats.death_mode.retry")),
                ("stats.difficulty", difficulty.Describe()),
                ("stats.date", s.finishedLocal),
                ("stats.speedrun_time", RunStats.FormatTime(s.fightTime > 0f ? s.fightTime : bosses.Sum(x => x.time))),
                ("stats.real_time", RunStats.FormatTime(s.totalTime)),
                ("stats.bosses_cleared", string.Format("{0}/{1}", bosses.Count(x => x.cleared || s.completed), s.bossesTotal > 0 ? s.bossesTotal : bosses.Count)),
                ("stats.deaths", bosses.Sum(x => x.deaths).ToString()),
                ("stats.damage_dealt", bosses.Sum(x => x.damageDealt).ToString("N0")),
                ("stats.damage_taken", Loc.T("stats.damage_taken_value", ("n", bosses.Sum(x => x.damageTaken)))),
                ("stats.hits_taken", bosses.Sum(x => x.hitsTaken).ToString()),
                ("stats.binds", bosses.Sum(x => x.binds).ToString()),
                ("stats.silk_gained", bosses.Sum(x => x.silkGained).ToString()),
            };

            // The fastest and toughest bosses go on one line at the foot of the sheet.
            BossStats fastest = bosses.Where(x => x.time > 0f).OrderBy(x => x.time).FirstOrDefault();
            // Fastest only counts bosses with a recorded time. Toughest has the most deaths, with
            // ties broken by damage taken, and can be a boss with no time.
            BossStats toughest = bosses.OrderByDescending(x => x.deaths).ThenByDescending(x => x.damageTaken).FirstOrDefault();

            // Fourteen rows at 46 units from 340 end at -304, and the fastest/toughest line goes
            // 10 below that.
            float top = 340f;

            foreach ((string key, string value) in rows)
            {
                // Label and value are 660-wide boxes meeting at the centre, left- and
                // right-aligned, and may overflow sideways instead of wrapping.
                Text label = MenuKit.AddLabel(page.Free, Loc.T(key), new Vector2(-330f, top), new Vector2(660f, RowHeight), 34, TextAnchor.MiddleLeft);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                Text text = MenuKit.AddLabel(page.Free, value, new Vector2(330f, top), new Vector2(660f, RowHeight), 34, TextAnchor.MiddleRight);
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Any difficulty other than normal is shown in gold.
                if (key == "stats.difficulty" && !difficulty.Normal()) text.color = MenuKit.MaxColor;
                top -= RowHeight;
            }

            // Only shown when at least one boss has a time above zero.
            if (fastest != null)
                MenuKit.AddLabel(page.Free, Loc.T("stats.fastest_toughest", ("fastest", BossCatalog.NameOf(fastest.id, fastest.name)),
                    ("time", RunStats.FormatTime(fastest.time)), ("toughest", BossCatalog.NameOf(toughest?.id, toughest?.name)),
                    ("deaths", toughest?.deaths)), new Vector2(0, top - 10), new Vector2(1500, 44), 28, TextAnchor.MiddleCenter);

            // Below the content the free layer normally fills, so the button sits
            // under the sheet rather than beside it.
            page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -400);
            page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 80);

            // Going to the boss page always starts at its first page.
            MenuKit.AddButton(page, Loc.T("stats.per_boss"), () => { _page = 0; MenuKit.Open(_bossPage); });

            // Total-style notes, since the sheet covers the whole run.
            AddNotes(page, Notes(s, false));
        }

        /// How the run was run, which has to sit next to the numbers it shaped.
        private static List<string> Notes(RunSummary s, bool perBoss)
        {
            List<string> notes = new List<string>();

            // The total uses the run's resume count, while the per-boss list names bosses flagged
            // as resumed; with no flagged boss, the total is shown even per boss.
            if (s.resumes > 0) Add("notes.quit", Loc.T("notes.quit.total", ("times", Times(s.resumes))), x => x.resumed);
            Note("notes.failsafe", x => x.failsafeSkip);
            Note("notes.debug_skip", x => x.debugSkip);
            // Debug aids are counted in bosses rather than in times.
            Note("notes.debug_one_hit", x => x.debugOneShot, false);
            Note("notes.debug_invincible", x => x.debugInvincible, false);
            Note("notes.debug_flight", x => x.debugFlight, false);

            return notes;

            void Note(string key, System.Func<BossStats, bool> f, bool countTimes = true)
            {
                // Notes for flags that no boss has are left out.
                int n = s.bosses.Count(f);
                if (n == 0) return;

                string total = countTimes
                    ? Loc.T(key + ".total", ("times", Times(n)))
                    : Loc.T(key + ".total", ("bosses", Bosses(n)));

                Add(key, total, f);
            }

            // Per-boss, a note names the bosses it happened to rather than
            // restating its total on every row.
            void Add(string key, string total, System.Func<BossStats, bool> f)
            {
                List<string> names = s.bosses.Where(f).Select(x => BossCatalog.NameOf(x.id, x.name)).Distinct().ToList();
                // With nothing to name, the total stands in even on the per-boss page.
                if (!perBoss || names.Count == 0) { notes.Add(total); return; }

                // More than one name, with as many names as there are entries, reads as every
                // boss. Otherwise up to three names are listed and the rest counted: five names
                // give three plus the more phrase with n 2.
                string list = names.Count == s.bosses.Count && names.Count > 1
                    ? Loc.T("notes.bosses.every")
                    : string.Join(", ", names.Take(3)) + (names.Count > 3 ? " " + Loc.T("notes.more", ("n", names.Count - 3)) : "");
                notes.Add(Loc.T("notes.per_boss", ("note", Loc.T(key)), ("bosses", list)));
            }

            string Bosses(int n)
            {
                // One boss, every boss (when there is more than one), or a count.
                return n == 1 ? Loc.T("notes.bosses.one")
                    : n == s.bosses.Count && n > 1 ? Loc.T("notes.bosses.every") : Loc.T("notes.bosses.n", ("n", n));
            }
        }

        private static void AddNotes(MenuPage page, List<string> notes)
        {
            // With no notes, no label is added.
            if (notes.Count == 0) return;
            // All notes go in one label anchored at its lower right, in the same colour as a
            // non-normal difficulty.
            Text body = MenuKit.AddLabel(page.Free, string.Join("\n", notes),
                new Vector2(780f, -680f), new Vector2(900f, 40f), 24, TextAnchor.LowerRight);
            body.horizontalOverflow = HorizontalWrapMode.Overflow;
            body.color = MenuKit.MaxColor;
        }

        /// <summary>
        /// Any resume, skip or debug aid shows the boss's name in that colour in the table.
        /// </summary>
        private static bool Flagged(BossStats b)
        {
            return b.resumed || b.failsafeSkip || b.debugSkip || b.debugOneShot || b.debugInvincible || b.debugFlight;
        }

        /// A page strip on top, then a table with a line for every boss reached.
        public static void BuildBosses(MenuPage page)
        {
            RunSummary s = _summary ?? BossRushStorage.LoadSummary();
            if (s == null) return;

            _summary = s;

            // Rounds up and never drops below one: 25 bosses give 3 pages, and none gives 1.
            int pages = System.Math.Max(1, (s.bosses.Count + PerPage - 1) / PerPage);
            // Keeps a remembered page valid if the summary now has fewer bosses.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            // The table does not run to the bottom the way button pages do, so top
            // it out against the page strip instead of floating mid-screen.
            page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -420);
            page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 70);

            // The picker appears only with more than one page. Its callback redraws only when the
            // choice changes and the page is on screen.
            if (pages > 1)
                MenuKit.AddOption(page, Loc.T("common.page"),
                    Enumerable.Range(1, pages).Select(i => Loc.T("common.page_n", ("n", i), ("total", pages))).ToArray(),
                    _page, i => { if (_page != i) { _page = i; if (page.Screen.gameObject.activeInHierarchy) DrawTable(page); } });

            // Relink runs only on redraws, not on this first draw.
            DrawTable(page, true);
        }

        /// A table of the current page's bosses: names to the left, numbers
        /// centred under their headings. Rebuilt in place when the strip pages.
        private static void DrawTable(MenuPage page, bool initial = false)
        {
            // Clearing first lets a page change redraw into the same free layer.
            MenuKit.ClearFree(page);

            float top = 340f;

            // Headings share the rows' grid, and a heading is fitted to the space
            // its neighbouring columns leave it.
            for (int i = 0; i < Columns.Length; i++)
            {
                var (key, x, anchor) = Columns[i];
                Text header = MenuKit.AddLabel(page.Free, Loc.T(key), new Vector2(x + (i == 0 ? 20 : 0), top), new Vector2(i == 0 ? 520 : 180, 44), 30, anchor);
                header.horizontalOverflow = HorizontalWrapMode.Overflow;
                // A heading may use the smaller gap to its neighbours minus 12, and the last
                // column only its left gap. Time gets min(500, 170) - 12 = 158, and silk gets 150
                // - 12 = 138.
                if (i > 0) MenuKit.FitWidth(header, Mathf.Min(x - Columns[i - 1].X, i + 1 < Columns.Length ? Columns[i + 1].X - x : float.MaxValue) - 12);
            }

            // Page 1 takes entries 12 to 23.
            List<BossStats> rows = _summary.bosses.Skip(_page * PerPage).Take(PerPage).ToList();

            for (int i = 0; i < rows.Count; i++)
            {
                BossStats b = rows[i];
                // Rows start 60 below the headings, so row 11 sits at 340 - 60 - 506 = -226.
                float y = top - 60 - i * RowHeight;

                // The boss's own icon leads the name.
                Sprite icon = BossCatalog.Icon(BossCatalog.Get(b.id));
                // A boss without an icon just shows its name; the icon sits 300 left of the name
                // column's position.
                if (icon) UiArt.AddImage(page.Free, "Icon", icon, UiArt.Fit(icon, new Vector2(38, 38)), new Vector2(Columns[0].X - 300, y));

                // The cells follow Columns order, so the masks lost column shows damage taken. The
                // number counts across pages, so the first row of page 1 is 13.
                string[] cells =
                {
                    string.Format("{0}. {1}", _page * PerPage + i + 1, BossCatalog.NameOf(b.id, b.name)),
                    RunStats.FormatTime(b.time),
                    b.deaths.ToString(),
                    b.damageDealt.ToString("N0"),
                    b.damageTaken.ToString(),
                    b.binds.ToString(),
                    b.silkGained.ToString(),
                };

                for (int c = 0; c < Columns.Length; c++)
                {
                    // The name sits right after its icon.
                    Text cell = MenuKit.AddLabel(page.Free, cells[c], new Vector2(Columns[c].X + (c == 0 ? 20 : 0), y),
                        new Vector2(c == 0 ? 520 : 180, 40), 28, Columns[c].Anchor);
                    cell.horizontalOverflow = HorizontalWrapMode.Overflow;
                    if (c == 0 && Flagged(b)) cell.color = MenuKit.MaxColor;
                }

            }

            // Per-boss notes cover the whole run, not just the rows on this page.
            AddNotes(page, Notes(_summary, true));

            if (!initial) MenuKit.Relink(page);
        }

        /// Left-aligned names, centred headings and numbers under them,
        /// with a horizontal position per column.
        private static readonly (string Key, float X, TextAnchor Anchor)[] Columns =
        {
            ("stats.col.boss", -540, TextAnchor.MiddleLeft),
            ("stats.col.time", -40, TextAnchor.MiddleCenter),
            ("stats.col.deaths", 130, TextAnchor.MiddleCenter),
            ("stats.col.damage", 310, TextAnchor.MiddleCenter),
            ("stats.col.masks_lost", 500, TextAnchor.MiddleCenter),
            ("stats.col.binds", 670, TextAnchor.MiddleCenter),
            ("stats.col.silk", 820, TextAnchor.MiddleCenter),
        };

        /// <summary>
        /// One gives the once phrase; anything else, zero included, gives the count phrase.
        /// </summary>
        internal static string Times(int n)
        {
            // Used for the run total and as a count per boss alike.
            return n == 1 ? Loc.T("notes.times.once") : Loc.T("notes.times.n", ("n", n));
        }
    }
}
