/*
 * Builds the mod's menu pages inside the game's main menu and decides where a return from a run
 * lands. Inject runs once for each UIManager: it creates every page through MenuKit with the
 * parent that its Back goes to, and gives the shared page helpers getters and save callbacks over
 * one lazily loaded settings object and loadout. It then clones the game's start button into a
 * title button that opens the hub. _modePage records which style page the shared child pages
 * return to, and _intermission points the loadout page at a saved run instead of the starter
 * loadout. A Harmony prefix on UIGoToMainMenu routes through OpenInsteadOfMainMenu, Tick keeps the
 * title text, hints and debug toggle current, and every start goes through a coroutine that
 * validates the choice before handing over to BossRushRun.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using BossRush.Run;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;

namespace BossRush.Menu;

/// <summary>
/// Adds the "BOSS RUSH" button to the main menu, right after the start button,
/// and builds the mod's pages: the hub, the Boss Rush and Single Boss pages and
/// everything reached from them.
///
/// After a run returns to the menu, UIGoToMainMenu is skipped in favour of the
/// run's loadout page (a change pending before the next boss) or its results.
/// </summary>
internal static class BossRushMenu
{
    /// <summary>
    /// Inject looks for a child with this name under mainMenuButtons, so a second call on the same
    /// menu adds nothing.
    /// </summary>
    private const string ButtonName = "BossRushButton";

    /// <summary>The game's UI manager, set once Inject has run.</summary>
    private static UIManager _ui;
    /// <summary>
    /// The starter loadout, loaded from storage slot 1 on first use and cached. OpenLoadout clears
    /// it so that it is read again.
    /// </summary>
    private static Loadout _loadout;
    /// <summary>
    /// Loaded on first use and edited in place by every page; each change saves the whole object.
    /// </summary>
    private static RunSettings _settings;
    /// <summary>
    /// The Boss Rush page, and the default Back target for shared pages.
    /// </summary>
    private static MenuPage _main;
    /// <summary>
    /// The loadout page, and the tool picker under it.
    /// </summary>
    private static MenuPage _loadoutPage, _pickerPage;
    /// <summary>The ability toggles, opened from the loadout page.</summary>
    private static MenuPage _abilitiesPage;
    /// <summary>
    /// Custom order, run-complete stats with their per-boss page, and options.
    /// </summary>
    private static MenuPage _customPage, _statsPage, _statsBossPage, _optionsPage;
    /// <summary>Past runs: list, then run stats, then a run's boss splits.</summary>
    private static MenuPage _historyPage, _historyStatsPage, _historyBossPage;
    /// <summary>The Boss Rush / Single Boss choice. The title button opens it.</summary>
    private static MenuPage _hub;
    /// <summary>The Single Boss page: one boss.</summary>
    private static MenuPage _single;
    /// <summary>Which boss the Single Boss page fights.</summary>
    private static MenuPage _singlePicker;
    /// <summary>Boss health, extra damage and one-hit death.</summary>
    private static MenuPage _difficultyPage;
    /// <summary>The style page (Boss Rush or Single Boss) that shared child pages return to.</summary>
    private static MenuPage _modePage;
    /// <summary>
    /// Summary lines on the Boss Rush and Single Boss pages. They stay null until those pages are
    /// built, so every writer checks them first.
    /// </summary>
    private static Text _summary, _singleSummary;
    /// <summary>A line under the difficulty rows that explains the focused row.</summary>
    private static Text _difficultyHint;
    /// <summary>The Single Boss button whose icon is the boss's own art.</summary>
    private static MenuButton _bossRow;
    /// <summary>
    /// Tick rewrites this button's label whenever it differs from the current localized title.
    /// </summary>
    private static MenuButton _titleButton;
    /// <summary>Coming back from the picker, where the boss row is focused rather than Start.</summary>
    private static bool _focusBossRow;
    /// <summary>
    /// BuildMain sets this. The page's Navigate hook and CustomHintTick read it.
    /// </summary>
    private static MenuButton _customButton;
    /// <summary>
    /// The note beside the Edit Custom Order button. It is hidden unless CustomHintTick shows it.
    /// </summary>
    private static Text _customHint;
    /// <summary>
    /// Set when Continue is pressed on the Boss Rush page. StartRunRoutine passes it to
    /// BossRushRun.Continue and clears it; OpenInsteadOfMainMenu also clears it.
    /// </summary>
    private static bool _resuming;

    /// <summary>The run whose loadout is being changed between bosses; null for the starter loadout.</summary>
    private static RunSave _intermission;
    /// <summary>
    /// True for an intermission opened by DebugOpen. While it is set, Change edits the run in
    /// memory and saves nothing.
    /// </summary>
    private static bool _intermissionDryRun;
    /// <summary>
    /// The UIManager for which Inject last finished; a different one makes OpenInsteadOfMainMenu
    /// inject again first.
    /// </summary>
    private static UIManager _injectedFor;

    public static void Inject(UIManager ui)
    {
        // Any exception is logged and _injectedFor is left unset, so OpenInsteadOfMainMenu then
        // leaves this UI to the game.
        try
        {
            // Stops when there is no button container, or when the title button already exists
            // from an earlier call.
            if (ui.mainMenuButtons == null
                || ui.mainMenuButtons.transform.Find(ButtonName) != null)
                return;
            // If MenuKit cannot initialise, no page is created and _ui stays unchanged.
            if (!MenuKit.Init(ui))
                return;

            _ui = ui;

            // Each parent page is created before the pages whose Back returns to it.
            _hub = MenuKit.CreatePage("BossRushHubScreen", "page.hub", null, BuildHub);
            _main = MenuKit.CreatePage("BossRushMenuScreen", "page.rush", _hub, BuildMain);
            _single = MenuKit.CreatePage("BossRushSingleScreen", "page.single", _hub, BuildSingle);
            // The picker's parent is fixed to the Single Boss page, whatever _modePage is.
            _singlePicker = MenuKit.CreatePage("BossRushSinglePickScreen", "page.choose_boss", _single,
                CustomOrderPage.BuildPicker);
            // Backing out of the picker sets this flag; BuildSingle reads it once, focuses the
            // boss row and clears it.
            _singlePicker.OnBack = () => _focusBossRow = true;
            // The picker reads the chosen boss id through this getter, and its setter stores a new
            // id in the settings and saves it.
            CustomOrderPage.InitPicker(_singlePicker, () => RunPlan.SingleBoss(Settings)?.id, id =>
            {
                Settings.singleBoss = id;
                SaveSettings();
            });

            // Created under _main, but OpenChild re-parents it on every open to the style it was
            // opened from.
            _difficultyPage = MenuKit.CreatePage("BossRushDifficultyScreen", "page.difficulty", _main, BuildDifficulty);
            // Boss Rush is the default style until BuildSingle or ShowResults changes it.
            _modePage = _main;
            // This builder reads _intermission while it runs, so the page gets a Continue button
            // only while a run's loadout is being edited.
            _loadoutPage = MenuKit.CreatePage("BossRushLoadoutScreen", "page.loadout", _main, page =>
            {
                LoadoutPages.BuildLoadout(page, () => MenuKit.Open(_abilitiesPage));
                if (_intermission != null)
                {
                    // A run in progress: the page continues it instead of going back.
                    page.HideBack = true;
                    // Continuing resumes the saved run with the loadout just edited.
                    var cont = MenuKit.AddButton(page, Loc.T("rush.continue_run"), () => StartRun(continueRun: true));
                    var contText = cont.GetComponentInChildren<Text>(true);
                    if (contText) contText.color = MenuKit.MaxColor;
                    // The builder's own focus wins; Continue gets focus only when none was set.
                    if (page.Focus == null) page.Focus = cont;
                }
                else if (!ReferenceEquals(_modePage, _single) && BossRushRun.SavedRun() != null)
                {
                    MenuKit.FitWidth(MenuKit.AddLabel(page.Free, Loc.T("loadout.run_keeps"), new Vector2(0, -495), new Vector2(1600, 44), fontSize: 28,
                        alignment: TextAnchor.MiddleCenter), 1600);
                }
            });
            // The picker opens from the loadout page, and LoadoutPages handles its Back.
            _pickerPage = MenuKit.CreatePage("BossRushToolPickerScreen", "page.tools", _loadoutPage, LoadoutPages.BuildPicker);
            _pickerPage.OnBack = LoadoutPages.OnPickerBack;
            _abilitiesPage = MenuKit.CreatePage("BossRushAbilitiesScreen", "page.abilities", _loadoutPage, BuildAbilities);
            // LoadoutPages reads the loadout through a getter each time, so it follows
            // _intermission. Every edit goes through Change.
            LoadoutPages.Init(_loadoutPage, _pickerPage,
                        () => Loadout,
                        Change);

            DebugOptions.Load();

            _customPage = MenuKit.CreatePage("BossRushCustomScreen", "page.custom_order", _main, CustomOrderPage.Build);

            _optionsPage = MenuKit.CreatePage("BossRushOptionsScreen", "page.options", _main, BuildOptions);
            _historyPage = MenuKit.CreatePage("BossRushHistoryScreen", "page.history", _main, HistoryPage.Build);
            // The builder reads _historyBossPage when it runs; the field is only assigned by the
            // next statement.
            _historyStatsPage = MenuKit.CreatePage("BossRushHistoryStatsScreen", "page.run", _historyPage,
                                page => StatsPages.BuildTotals(page, _historyBossPage));
            _historyBossPage = MenuKit.CreatePage("BossRushHistoryBossStatsScreen", "page.per_boss", _historyStatsPage,
                                StatsPages.BuildBosses);
            // Choosing a past run gives its stats page the title for that run's mode and outcome,
            // then shows it.
            HistoryPage.Init(run =>
            {
                SetPageTitle(_historyStatsPage, ResultsTitle(run));
                StatsPages.Show(run, _historyStatsPage);
            });
            CustomOrderPage.Init(_customPage, () => Settings, SaveSettings);

            // As with the history pages, this builder reads _statsBossPage when it runs, and the
            // next statement assigns it.
            _statsPage = MenuKit.CreatePage("BossRushStatsScreen", "page.run_complete", _main, page =>
                                    StatsPages.BuildTotals(page, _statsBossPage));
            _statsBossPage = MenuKit.CreatePage("BossRushBossStatsScreen", "page.per_boss", _statsPage, StatsPages.BuildBosses);

            // Placed right after the start button.
            int buttonSlot = ui.mainMenuButtons.startButton.transform.GetSiblingIndex();
            // Slot +1 puts the new button directly after the start button in the sibling order.
            _titleButton = MenuKit.CloneMainMenuButton(ui, ButtonName, Loc.T("title.button"), buttonSlot + 1, () => MenuKit.Open(_hub));

            Plugin.Log.LogInfo("Boss Rush menu injected");
            // Assigned last, so only an injection that finished is recorded.
            _injectedFor = ui;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Failed to inject Boss Rush menu: {e}");
        }
    }

    /// <summary>
    /// During an intermission the run's own loadout; otherwise the cached starter loadout from slot
    /// 1.
    /// </summary>
    private static Loadout Loadout => _intermission != null ? _intermission.loadout : _loadout ??= BossRushStorage.LoadLoadout(1);
    private static RunSettings Settings => _settings ??= BossRushStorage.LoadSettings();

    /// <summary>One change path, so the starting loadout and a run's are edited the same way and never disagree.</summary>
    private static void Change(Action<Loadout> edit)
    {
        // The edit is applied to whichever loadout the Loadout property returns now: a run's
        // loadout or the starter one.
        edit(Loadout);
        // Clamp runs after every edit, before anything is saved.
        Loadout.Clamp();
        // A run's loadout is saved as part of the whole run save, and a dry run skips saving. The
        // starter loadout goes back to slot 1.
        if (_intermission != null) { if (!_intermissionDryRun) BossRushStorage.SaveRun(_intermission); }
        else BossRushStorage.SaveLoadout(Loadout, 1);
    }

    private static void SaveSettings() => BossRushStorage.SaveSettings(Settings);

    /// <summary>Opens the starter loadout, outside any run.</summary>
    private static void OpenLoadout()
    {
        // Clearing both makes the Loadout property reload the starter loadout from storage instead
        // of using a run's loadout.
        _intermission = null;
        _loadout = null;
        SetLoadoutTitle(Loc.T("page.starter_loadout"));
        OpenChild(_loadoutPage);
    }

    /// <summary>Opens a page shared by both styles, whose Back then returns to the style it was opened from.</summary>
    private static void OpenChild(MenuPage page)
    {
        // Falls back to _main only if no style page has been recorded.
        page.Parent = _modePage ?? _main;
        MenuKit.Open(page);
    }

    private static void SetLoadoutTitle(string text) => MenuKit.SetTitle(_loadoutPage, text);

    /// <summary>
    /// Shows a summary's totals, waits 1.5 seconds, then opens its per-boss page. Only DebugOpen
    /// starts this coroutine.
    /// </summary>
    private static IEnumerator OpenBossStatsForTour(RunSummary sum)
    {
        StatsPages.Show(sum, _statsPage);
        yield return new WaitForSeconds(1.5f);
        MenuKit.Open(_statsBossPage);
    }

    /// <summary>
    /// Called instead of the game's return to the main menu. After a run it opens
    /// the loadout page for a pending change, or the run's unseen results.
    /// </summary>
    public static bool OpenInsteadOfMainMenu(UIManager ui)
    {
        // Each false return lets the game's own UIGoToMainMenu run.
        if (!BossRushRun.ReturnedFromRun) return false;
        // A new UIManager (the menu was rebuilt) is injected first. If that fails, the game's menu
        // is used.
        if (_injectedFor != ui) Inject(ui);
        if (_injectedFor != ui) return false;

        // Cleared at once, so any later return to the menu goes through the game's path.
        BossRushRun.ReturnedFromRun = false;
        _resuming = false;

        var saved = BossRushRun.SavedRun();
        // Only a Boss Rush run with a loadout change pending for its next boss opens the
        // intermission. Single Boss fights and every other case fall through to the results.
        if (!BossRushRun.LastRunSingle && saved != null && saved.pendingLoadout)
        {
            ui.StartCoroutine(OpenIntermission(saved, 0f));
            return true;
        }

        var summary = BossRushStorage.LoadSummary();
        // Results appear once: the summary is marked seen and saved before it is shown.
        if (summary != null && !summary.seen)
        {
            summary.seen = true;
            BossRushStorage.SaveSummary(summary);
            ShowResults(summary);
            return true;
        }
        return false;
    }

    private static void SetStatsTitle(string text) => SetPageTitle(_statsPage, text);

    private static void ShowResults(RunSummary summary)
    {
        // Back leaves this page for the run's own style.
        _modePage = summary.mode == RushMode.Single ? _single : _main;
        // Back from the results therefore goes to the Boss Rush or Single Boss page, matching the
        // run.
        _statsPage.Parent = _modePage;
        SetStatsTitle(ResultsTitle(summary));
        StatsPages.Show(summary, _statsPage);
    }

    /// <summary>
    /// Four titles, chosen by mode and outcome: Single Boss gives defeated or over, any other mode
    /// gives complete or over.
    /// </summary>
    private static string ResultsTitle(RunSummary s) => Loc.T(s.mode == RushMode.Single
        ? (s.completed ? "page.boss_defeated" : "page.fight_over")
        : (s.completed ? "page.run_complete" : "page.run_over"));

    private static void SetPageTitle(MenuPage page, string text) => MenuKit.SetTitle(page, text);

    public static void Tick()
    {
        // Does nothing while a run is active or before Inject has set _ui.
        if (BossRushRun.Active || _ui == null) return;

        if (_titleButton)
        {
            var text = _titleButton.GetComponentInChildren<Text>(true);
            if (text && text.text != Loc.T("title.button"))
                text.text = Loc.T("title.button");
        }

        CustomHintTick();
        DifficultyHintTick();

        // The cheat code toggles the debug options only on the main menu or the mod's top pages.
        var page = MenuKit.CurrentPage;
        // The cheat code counts on the hub, the Boss Rush page, the Single Boss page or the
        // options page.
        bool pages = page != null && (ReferenceEquals(page, _hub) || ReferenceEquals(page, _main) || ReferenceEquals(page, _single) || ReferenceEquals(page, _optionsPage));
        // It also counts on the game's own main menu when no mod page is open.
        var top = MenuKit.CurrentPage == null && _ui.menuState == GlobalEnums.MainMenuState.MAIN_MENU;
        if (!pages && !top) return;

        if (!DebugOptions.CheatCodeEntered()) return;

        var s = Settings;
        // Each entry of the code flips the unlock. The change is saved, then DebugOptions is
        // loaded again.
        s.debugUnlocked = !s.debugUnlocked;
        SaveSettings();
        DebugOptions.Load();
        Plugin.Log.LogInfo(s.debugUnlocked
            ? "Boss Rush: debug options unlocked"
            : "Boss Rush: debug options hidden");

        string note = Loc.T(s.debugUnlocked ? "debug.unlocked" : "debug.hidden");
        // The note replaces both summary lines until the next UpdateSummary or UpdateSingleSummary
        // writes them.
        if (_summary) _summary.text = note;
        if (_singleSummary) _singleSummary.text = note;
        BossBanner.Flash(Loc.T(s.debugUnlocked ? "debug.unlocked_banner" : "debug.hidden_banner"));

        // The options page lists the debug rows only while they are unlocked.
        if (MenuKit.CurrentPage == _optionsPage)
            MenuKit.Refresh(_optionsPage);
    }

    /// <summary>
    /// Between bosses: opens the loadout page on the run itself, titled with the boss to come.
    /// </summary>
    private static IEnumerator OpenIntermission(RunSave run, float delay = 2f)
    {
        // The default delay is 2 seconds; every call in this class passes 0.
        yield return new WaitForSeconds(delay);

        // A run saved without a loadout starts from the starter loadout.
        run.loadout ??= BossRushStorage.LoadLoadout(1);
        // From here on, the Loadout property and Change act on this run until BuildMain,
        // BuildSingle or OpenLoadout clear it.
        _intermission = run;

        // The index is clamped into the stage list for the boss lookup. For example, bossIndex 2
        // of 8 stages names stage 2, and the title shows n=3, total=8.
        var next = BossCatalog.Get(run.stages[Mathf.Clamp(run.bossIndex, 0, run.stages.Count - 1)]);
        SetLoadoutTitle(Loc.T("page.next_boss", ("boss", BossCatalog.DisplayName(next)), ("n", run.bossIndex + 1),
            ("total", run.stages.Count)));

        MenuKit.Open(_loadoutPage);
    }

    // --- The three main pages -------------------------------------------

    private static void BuildHub(MenuPage page)
    {
        // Two buttons: Single Boss, then Boss Rush.
        MenuKit.AddButton(page, Loc.T("hub.single"), () => MenuKit.Open(_single));
        MenuKit.AddButton(page, Loc.T("hub.rush"), () => MenuKit.Open(_main));

        page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 300);
        page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, 60);
        MenuKit.AddLabel(page.Free, Loc.T("hub.subtitle"), new Vector2(0, 365), new Vector2(1600, 44), fontSize: 28,
            alignment: TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Each build resets the page to the starter loadout and makes Boss Rush the style that shared
    /// pages return to.
    /// </summary>
    private static void BuildMain(MenuPage page)
    {
        var s = Settings;
        _modePage = page;

        // Leaving an intermission for this page means later loadout edits go to the starter
        // loadout again.
        _intermission = null;
        _intermissionDryRun = false;

        var saved = BossRushRun.SavedRun();
        // A saved run gives Continue plus New Run; otherwise there is a single Start Run button.
        if (saved != null)
        {
            // The same clamped lookup as OpenIntermission, so the button names the boss that comes
            // next.
            var next = BossCatalog.Get(saved.stages[Mathf.Clamp(saved.bossIndex, 0, saved.stages.Count - 1)]);
            MenuKit.AddButton(page, Loc.T("rush.continue", ("n", saved.bossIndex + 1), ("total", saved.stages.Count),
                ("boss", BossCatalog.DisplayName(next))), () =>
            {
                _resuming = true;
                // A loadout change is waiting for this boss, so the loadout page opens first.
                if (saved.pendingLoadout) _ui.StartCoroutine(OpenIntermission(saved, 0f));
                else StartRun(continueRun: true);
            });
            MenuKit.AddButton(page, Loc.T("rush.new_run"), () => StartRun(continueRun: false));
        }
        else MenuKit.AddButton(page, Loc.T("rush.start_run"), () => StartRun(continueRun: false));

        // The option index is the RushMode value itself.
        MenuKit.AddOption(page, Loc.T("rush.mode"), RunPlan.RushModeNames, (int)s.mode, i =>
        {
            // Choosing the value already set saves nothing.
            if ((int)s.mode == i) return;
            s.mode = (RushMode)i; SaveSettings(); UpdateSummary();
            // The page is relinked only while it is active in the hierarchy.
            if (page.Screen.gameObject.activeInHierarchy)
                MenuKit.Relink(page);
        });

        // Index 0 is mandatory bosses only; index 1 includes optional bosses.
        MenuKit.AddOption(page, Loc.T("rush.bosses"), new[] { Loc.T("rush.bosses.mandatory"), Loc.T("rush.bosses.all") }, s.includeOptional ? 1 : 0, i =>
        {
            if (s.includeOptional == (i == 1)) return;
            s.includeOptional = i == 1; SaveSettings(); UpdateSummary();
        });

        // The button always exists but acts only in Custom mode.
        _customButton = MenuKit.AddButton(page, Loc.T("rush.edit_custom"), () =>
        {
            if (Settings.mode == RushMode.Custom) { MenuKit.Open(_customPage); return; }
            // Outside Custom mode the button only keeps the focus on itself.
            MenuKit.Select(_customButton);
        });
        // The page's Navigate hook is GreyCustomButton, which dims this button according to the
        // current mode.
        page.Navigate = GreyCustomButton;

        // Index 1 is EachBoss; index 0 maps to the enum's default value.
        MenuKit.AddOption(page, Loc.T("rush.loadout_changes"), RunPlan.LoadoutChangeNames, s.loadoutChanges == LoadoutChanges.EachBoss ? 1 : 0, i =>
        {
            var enabled = i == 1 ? LoadoutChanges.EachBoss : default;
            if (s.loadoutChanges == enabled) return;
            s.loadoutChanges = enabled; SaveSettings();
        });

        MenuKit.AddButton(page, Loc.T("common.difficulty"), () => OpenChild(_difficultyPage));
        MenuKit.AddButton(page, Loc.T("common.options"), () => OpenChild(_optionsPage));
        MenuKit.AddButton(page, Loc.T("common.history"), () => OpenChild(_historyPage));
        MenuKit.AddButton(page, Loc.T("common.starter_loadout"), OpenLoadout);

        // The content area is 760 units tall and sits 80 units lower than its original place.
        page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 760);
        page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -80);
        _summary = MenuKit.AddLabel(page.Free, "", new Vector2(0, 365), new Vector2(1600, 44), fontSize: 28,
            alignment: TextAnchor.MiddleCenter);
        UpdateSummary();

        // Created hidden. CustomHintTick places and shows it; the left pivot makes it extend to
        // the right of its anchored point.
        _customHint = MenuKit.AddLabel(page.Free, Loc.T("rush.custom_hint"), Vector2.zero, new Vector2(700, 40), fontSize: 28, alignment: TextAnchor.MiddleLeft);
        _customHint.horizontalOverflow = HorizontalWrapMode.Overflow;
        _customHint.color = MenuKit.MaxColor;
        _customHint.rectTransform.pivot = new Vector2(0, 0.5f);
        _customHint.gameObject.SetActive(false);
    }

    /// <summary>The Single Boss page: which boss this fight is, and the settings it shares.</summary>
    private static void BuildSingle(MenuPage page)
    {
        var s = Settings;
        _modePage = page;
        _intermission = null;
        _intermissionDryRun = false;

        // With no boss chosen, the row reads the choose prompt and gets no icon.
        var boss = RunPlan.SingleBoss(s);
        MenuKit.AddButton(page, Loc.T("single.start"), () => StartRun(false, single: true));
        _bossRow = MenuKit.AddButton(page, boss != null ? BossCatalog.DisplayName(boss) : Loc.T("single.choose"),
            () => MenuKit.Open(_singlePicker));
        // The boss's own art, at the row's left end.
        AddRowIcon(_bossRow, BossCatalog.Icon(boss));
        // The remaining buttons match the Boss Rush page's and open the same shared pages.
        MenuKit.AddButton(page, Loc.T("common.difficulty"), () => OpenChild(_difficultyPage));
        MenuKit.AddButton(page, Loc.T("common.options"), () => OpenChild(_optionsPage));
        MenuKit.AddButton(page, Loc.T("common.history"), () => OpenChild(_historyPage));
        MenuKit.AddButton(page, Loc.T("common.starter_loadout"), OpenLoadout);
        // Set only on a return from the boss picker; the flag is consumed here either way.
        if (_focusBossRow)
            page.Focus = _bossRow;
        _focusBossRow = false;

        page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 680);
        page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -80);
        _singleSummary = MenuKit.AddLabel(page.Free, "", new Vector2(0, 365), new Vector2(1600, 44), fontSize: 28,
            alignment: TextAnchor.MiddleCenter);
        UpdateSingleSummary();
    }

    /// <summary>Size of the boss icon in the Single Boss row.</summary>
    private const float BossIconSize = 52f;

    /// <summary>Puts the boss's icon in front of the row's label. The label is prefixed with
    /// spaces until they are wide enough for the icon, which then sits in that blank left end.</summary>
    private static void AddRowIcon(MenuButton row, Sprite icon)
    {
        // Does nothing without a label or an icon; a null boss leaves the row as plain text.
        var label = row ? row.GetComponentInChildren<Text>(true) : null;
        if (!label || !icon) return;

        // Spaces are added one at a time, up to 40, until their width in units reaches 66.
        string pad = "";
        var settings = label.GetGenerationSettings(Vector2.zero);
        while (pad.Length < 40 && label.cachedTextGeneratorForLayout.GetPreferredWidth(pad, settings) / label.pixelsPerUnit < 66f)
            pad += " ";
        // The padding becomes part of the label's text.
        label.text = pad + label.text;

        // The padded label's width in units. This assumes the text is centred, so the left end of
        // the text sits at -width/2.
        float width = label.cachedTextGeneratorForLayout.GetPreferredWidth(label.text, settings)
            / label.pixelsPerUnit;
        // Adding 26, half of BossIconSize, centres the icon in the blank padding. For a 400-unit
        // label the icon sits at x = -174.
        UiArt.AddImage(label.transform, "Icon", icon, UiArt.Fit(icon, new(BossIconSize, BossIconSize)),
            new(-width / 2 + 26, 0), null);
    }

    /// <summary>
    /// Does nothing until the Single Boss page has been built.
    /// </summary>
    private static void UpdateSingleSummary()
    {
        if (!_singleSummary) return;

        var s = Settings;
        var boss = RunPlan.SingleBoss(s);
        // Three cases: no boss chosen, a boss that cannot be played, or the boss's act with a
        // mandatory or optional wording.
        string text = boss == null
            ? Loc.T("single.none")
            : !BossCatalog.IsPlayable(boss) ? Loc.T("single.unplayable", ("boss", BossCatalog.DisplayName(boss)))
            : Loc.T(boss.mandatory ? "single.summary.mandatory" : "single.summary.optional", ("act", boss.act));
        // Any difficulty other than normal is appended after a separator.
        if (!s.difficulty.Normal()) text += $"  ·  {s.difficulty.Describe()}";
        _singleSummary.text = text;
    }

    /// <summary>The difficulty page, shared by both styles.</summary>
    private static void BuildDifficulty(MenuPage page)
    {
        // The shared settings object; the rows change it directly and then save the whole
        // settings.
        var d = Settings.difficulty;

        // The options run from 1 to 50, so the index is bossHp - 1. For example, bossHp 10 sits at
        // index 9.
        var bossHp = MenuKit.AddOption(page, Loc.T("difficulty.boss_hp"),
            Enumerable.Range(1, 50).Select(DifficultySettings.HpName).ToArray(),
            d.bossHp - 1, i =>
        {
            if (d.bossHp == i + 1) return;
            d.bossHp = i + 1; SaveSettings();
            TintDifficulty(page);
        });

        // Five choices, 0 to 4, so the index equals the extra damage.
        MenuKit.AddOption(page, Loc.T("difficulty.extra"),
            Enumerable.Range(0, 5).Select(DifficultySettings.ExtraName).ToArray(),
            d.extraDamage, i =>
        {
            if (d.extraDamage == i) return;
            d.extraDamage = i; SaveSettings();
            TintDifficulty(page);
        });

        MenuKit.AddOption(page, Loc.T("difficulty.one_hit"), new[] { Loc.OnOff(false), Loc.OnOff(true) }, d.oneHitDeath ? 1 : 0, i =>
        {
            if (d.oneHitDeath == (i == 1)) return;
            d.oneHitDeath = i == 1; SaveSettings();
            TintDifficulty(page);
        });

        // The reset copies each value from a new DifficultySettings, saves, and refreshes the rows
        // to show it.
        MenuKit.AddButton(page, Loc.T("difficulty.reset"), () =>
        {
            var fresh = new DifficultySettings();
            d.bossHp = fresh.bossHp; d.extraDamage = fresh.extraDamage; d.oneHitDeath = fresh.oneHitDeath;
            SaveSettings(); MenuKit.Refresh(page);
        });

        page.Focus = bossHp;
        page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 420);
        page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, 40);

        TintDifficulty(page);
        // Empty until DifficultyHintTick fills it with the focused row's hint.
        _difficultyHint = MenuKit.AddLabel(page.Free, "", new Vector2(0, -330), new Vector2(1500, 44), fontSize: 28,
            alignment: TextAnchor.MiddleCenter);
        _difficultyHint.horizontalOverflow = HorizontalWrapMode.Overflow;
        _difficultyHint.color = MenuKit.MaxColor;
        // Only in the Boss Rush style with a saved run: a note is placed at the top.
        if (!ReferenceEquals(_modePage, _single) && BossRushRun.SavedRun() != null)
            MenuKit.AddLabel(page.Free, Loc.T("difficulty.run_keeps"), new Vector2(0, 365), new Vector2(1600, 44), fontSize: 28,
                alignment: TextAnchor.MiddleCenter);
    }

    /// <summary>Highlights the label of each difficulty row that is off its default.</summary>
    private static void TintDifficulty(MenuPage page)
    {
        var d = Settings.difficulty;
        // One flag per row, in row order: hp other than 10, any extra damage, and one-hit death
        // on. The reset button's row has no flag.
        var changed = new[] { d.bossHp != 10, d.extraDamage > 0, d.oneHitDeath };
        // Stops at whichever is shorter, the flags or the page's rows.
        for (int i = 0; i < changed.Length && i < page.Rows.Count; i++)
        {
            var label = page.Rows[i] ? page.Rows[i].transform.Find("Label")?.GetComponent<Text>() : null;
            if (label) label.color = changed[i] ? MenuKit.MaxColor : Color.white;
        }
    }

    /// <summary>Shows the hint of the focused difficulty row.</summary>
    private static void DifficultyHintTick()
    {
        // Runs only while the difficulty page is the current page.
        if (!_difficultyHint || !ReferenceEquals(MenuKit.CurrentPage, _difficultyPage)) return;

        var events = EventSystem.current;
        var selected = events ? events.currentSelectedGameObject : null;
        // The index of the focused row picks its hint. For example, row 3, the reset button, gives
        // the reset hint; anything else gives an empty text.
        int row = _difficultyPage.Rows.FindIndex(r => r && r.gameObject == selected);
        string text = row >= 0 && row < DifficultyHints.Length ? Loc.T(DifficultyHints[row]) : "";
        // The text is assigned only when it changes.
        if (_difficultyHint.text != text) _difficultyHint.text = text;
    }

    /// <summary>Dims the Edit Custom Order button while the mode is not Custom.</summary>
    private static void GreyCustomButton(MenuPage page)
    {
        if (!_customButton) return;

        // The label is fully white in Custom mode and 30% opaque otherwise.
        bool custom = Settings.mode == RushMode.Custom;
        var label = _customButton.GetComponentInChildren<Text>(true);
        if (label) label.color = custom ? Color.white : new Color(1f, 1f, 1f, 0.3f);
    }

    /// <summary>Shows, beside the focused Edit Custom Order button, why it does nothing outside Custom mode.</summary>
    private static void CustomHintTick()
    {
        if (!_customHint || !_customButton) return;

        var events = EventSystem.current;
        // Shown only on the Boss Rush page, outside Custom mode, while the Edit Custom Order
        // button has the focus.
        bool show = ReferenceEquals(MenuKit.CurrentPage, _main) && Settings.mode != RushMode.Custom
            && events != null && events.currentSelectedGameObject == _customButton.gameObject;
        if (show)
        {
            // The button's world position, converted into the local space of the page's free
            // layer.
            Vector2 pos = _main.Free.InverseTransformPoint(_customButton.transform.position);
            var label = _customButton.GetComponentInChildren<Text>(true);
            // Half the label's preferred width, or 250 if the label is missing.
            float half = label ? label.preferredWidth / 2f : 250f;
            // The hint starts 165 units past the label's right end. For example, a 300-wide label
            // centred at x=0 puts the hint at x=315.
            _customHint.rectTransform.anchoredPosition = new Vector2(pos.x + half + 165f, pos.y);
        }
        // The hint's active state is set only when it differs from what is wanted.
        if (_customHint.gameObject.activeSelf != show)
            _customHint.gameObject.SetActive(show);
    }

    /// <summary>
    /// Index 0 is off and index 1 is on. Each access builds a new array.
    /// </summary>
    private static string[] OffOn => new[] { Loc.OnOff(false), Loc.OnOff(true) };

    /// <summary>The options shared by both styles; healing and silk refill only for Boss Rush.</summary>
    private static void BuildOptions(MenuPage page)
    {
        var s = Settings;
        // The page follows whichever style _modePage records at the time it is built.
        bool single = ReferenceEquals(_modePage, _single);
        string singleId = single ? RunPlan.SingleBoss(s)?.id : null;

        // Healing and silk refill rows exist only for Boss Rush.
        if (!single)
        {
            MenuKit.AddOption(page, Loc.T("options.heal"), OffOn, s.healMasks ? 1 : 0, i =>
            {
                if (s.healMasks == (i == 1)) return;
                s.healMasks = i == 1; SaveSettings();
            });
            MenuKit.AddOption(page, Loc.T("options.refill"), OffOn, s.refillSilk ? 1 : 0, i =>
            {
                if (s.refillSilk == (i == 1)) return;
                s.refillSilk = i == 1; SaveSettings();
            });
        }

        MenuKit.AddOption(page, Loc.T("options.timer"), OffOn, s.showTimer ? 1 : 0, i =>
        {
            if (s.showTimer == (i == 1)) return;
            s.showTimer = i == 1; SaveSettings();
            // A saved run also takes the new timer setting, so it shows when that run is
            // continued.
            var run = BossRushRun.SavedRun();
            if (run != null)
            {
                run.showTimer = s.showTimer;
                BossRushStorage.SaveRun(run);
            }
        });

        // Index 0 means permadeath: the run or fight ends. Index 1 retries.
        MenuKit.AddOption(page, Loc.T("options.on_death"),
            new[] { Loc.T(single ? "options.on_death.fight_over" : "options.on_death.run_over"), Loc.T("options.on_death.retry") },
            s.permadeath ? 0 : 1, i =>
        {
            // permadeath is true exactly when index 0 is chosen.
            if (s.permadeath == (i == 0)) return;
            s.permadeath = i == 0; SaveSettings();
        });

        // A single boss shows only its own row.
        foreach (string boss in PreambleBosses)
        {
            string label = Loc.T("options.skip." + boss);
            // The localized label is fetched before the Single Boss filter skips any other boss.
            if (single && boss != singleId) continue;

            string bossId = boss;
            // The row reads as skip: On (index 1) while the boss is absent from keepPreamble, Off
            // (index 0) while it is listed.
            MenuKit.AddOption(page, label, OffOn, s.keepPreamble.Contains(bossId) ? 0 : 1, i =>
            {
                bool keep = i == 0;
                if (keep == s.keepPreamble.Contains(bossId)) return;
                if (keep) s.keepPreamble.Add(bossId);
                else s.keepPreamble.Remove(bossId);
                SaveSettings();
                // DebugOptions gets its own copy of the set, taken after each change.
                DebugOptions.KeepPreamble = new HashSet<string>(s.keepPreamble);
            });
        }

        // The debug rows are added only while unlocked. Tick refreshes this page when the unlock
        // flips.
        if (!s.debugUnlocked) return;

        MenuKit.AddOption(page, Loc.T("options.debug.one_hit_kills"), OffOn, s.debugOneShot ? 1 : 0, i =>
        {
            if (s.debugOneShot == (i == 1)) return;
            s.debugOneShot = i == 1; SaveSettings();
            DebugOptions.OneShot = s.debugOneShot;
        });
        MenuKit.AddOption(page, Loc.T("options.debug.invincible"), OffOn, s.debugInvincible ? 1 : 0, i =>
        {
            if (s.debugInvincible == (i == 1)) return;
            s.debugInvincible = i == 1; SaveSettings();
            DebugOptions.Invincible = s.debugInvincible;
        });
        MenuKit.AddOption(page, Loc.T("options.debug.flight"), OffOn, s.debugFlight ? 1 : 0, i =>
        {
            if (s.debugFlight == (i == 1)) return;
            s.debugFlight = i == 1; SaveSettings();
            DebugOptions.Flight = s.debugFlight;
        });
    }

    private static void UpdateSummary()
    {
        if (!_summary) return;

        var s = Settings;
        // The bosses the settings ask for; playable counts those BossCatalog can run.
        var requested = RunPlan.Requested(s);
        int playable = requested.Count(BossCatalog.IsPlayable);
        // Custom mode shows only the count; other modes name the mode and the mandatory or all
        // choice.
        string text = s.mode == RushMode.Custom
            ? Loc.T("rush.summary.custom", ("n", requested.Count))
            : Loc.T(s.includeOptional ? "rush.summary.all" : "rush.summary.mandatory",
                ("mode", RunPlan.ModeName(s.mode)), ("n", requested.Count));
        // For example, 12 requested and 10 playable appends an unplayable note with n=2.
        if (playable < requested.Count)
            text += "  ·  " + Loc.T("rush.summary.unplayable", ("n", requested.Count - playable));
        // An empty list replaces all of the text, but a non-normal difficulty is still appended
        // after it.
        if (playable == 0 && requested.Count == 0)
            text = Loc.T("rush.summary.none");
        if (!s.difficulty.Normal()) text += $"  ·  {s.difficulty.Describe()}";
        _summary.text = text;
    }

    /// <summary>One on/off row per ability, each with the ability's icon.</summary>
    private static void BuildAbilities(MenuPage page)
    {
        // Each entry's Item1 is the ability id used for its label, state and icon.
        foreach (var ability in Loadout.Abilities)
        {
            string id = ability.Item1;
            // Here index 0 is On and index 1 is Off, the reverse of the other on/off rows.
            MenuKit.AddIconOption(page, Loc.T("ability." + id), new[] { Loc.OnOff(true), Loc.OnOff(false) },
                Loadout.HasAbility(id) ? 0 : 1,
                i => Change(x => x.SetAbility(id, i == 0)),
                (i, strip) =>
                {
                    // Off abilities draw their icon at 25% opacity.
                    var icon = StatArt.Ability(id);
                    if (icon)
                        UiArt.AddImage(strip, "Icon", icon, UiArt.Fit(icon, new Vector2(70, 70)), new Vector2(60, 0),
                            i == 0 ? Color.white : new Color(1f, 1f, 1f, 0.25f));
                }, true, 960f, 370f, false);
        }
    }

    /// <summary>Opens a page by name for layout checks, logging the canvas layout first.</summary>
    internal static void DebugOpen(string which)
    {
        // Logs the canvas, the extras screen, the loadout page and the main menu screen before
        // opening anything.
        DumpLayout("canvas", _ui.UICanvas.transform);
        DumpLayout("extras", _ui.extrasMenuScreen.transform);
        DumpLayout("loadoutRoot", _loadoutPage.Screen.transform);
        DumpLayout("mainMenuScreen", _ui.mainMenuScreen.transform);
        Plugin.Log.LogInfo($"[Layout] canvas pixelRect={_ui.UICanvas.pixelRect} scaleFactor={_ui.UICanvas.scaleFactor} mode={_ui.UICanvas.renderMode}");

        // A name matching no case falls through to the prefix checks below.
        switch (which)
        {
            case "main":
                MenuKit.Open(_main);
                return;
            case "hub":
                MenuKit.Open(_hub);
                return;
            case "single":
                MenuKit.Open(_single);
                return;
            case "singlepick":
                // Sets the style so that any shared page opened next returns to Single Boss.
                _modePage = _single;
                MenuKit.Open(_singlePicker);
                return;
            case "difficulty":
                OpenChild(_difficultyPage);
                return;
            case "singleoptions":
                _modePage = _single;
                OpenChild(_optionsPage);
                return;
            case "loadout":
                OpenLoadout();
                return;
            case "abilities":
                MenuKit.Open(_abilitiesPage);
                return;
            case "options":
                _modePage = _main;
                OpenChild(_optionsPage);
                return;
            case "history":
                OpenChild(_historyPage);
                return;
            case "stats":
            {
                var summary = BossRushStorage.LoadSummary();
                if (summary != null) ShowResults(summary);
                return;
            }
            case "statsbosses":
            {
                var summary = BossRushStorage.LoadSummary();
                if (summary != null) _ui.StartCoroutine(OpenBossStatsForTour(summary));
                return;
            }
            case "intermission":
            {
                // A sample run for checking the layout: Act 1 with optional bosses, at index 2 or
                // at the last boss if there are fewer than three. Nothing is saved because of the
                // dry-run flag.
                var bosses = RunPlan.Build(new RunSettings { mode = RushMode.Act1, includeOptional = true });
                _intermissionDryRun = true;
                _ui.StartCoroutine(OpenIntermission(new RunSave
                {
                    stages = bosses.Select(b => b.id).ToList(),
                    stageActs = RunPlan.Acts(bosses),
                    bossIndex = Math.Min(2, bosses.Count - 1),
                    loadoutChanges = LoadoutChanges.EachBoss,
                    loadout = BossRushStorage.LoadLoadout(1),
                    pendingLoadout = true,
                }, 0f));
                return;
            }
        }

        // "picker:3" opens the tool picker for slot 3 of the current crest; the 7 skips "picker:".
        if (which.StartsWith("picker:") && int.TryParse(which.Substring(7), out int slot))
        {
            LoadoutPages.DebugOpenPicker(Loadout.crest, slot);
            return;
        }

        // "custom:2:1" opens tab 2 at order page 1; without the third part the order page is 0.
        if (which.StartsWith("custom:") && int.TryParse(which.Substring(7).Split(':')[0], out int tab))
        {
            CustomOrderPage.DebugTab = tab;
            var parts = which.Split(':');
            CustomOrderPage.DebugOrderPage = parts.Length > 2 && int.TryParse(parts[2], out int orderPage) ? orderPage : 0;
            MenuKit.Open(_customPage);
            return;
        }

        // Any remaining name that starts with "statsflags" loads the last summary; any other name
        // does nothing.
        if (!which.StartsWith("statsflags")) return;

        var flagged = BossRushStorage.LoadSummary();
        if (flagged == null) return;

        // Every per-boss flag set on some boss, so the stats pages show them all.
        flagged.resumes = 2;
        // Each per-boss flag is set on some boss, so the stats pages show every marker. The
        // changed summary is shown here but not saved.
        for (int i = 0; i < flagged.bosses.Count; i++)
        {
            flagged.bosses[i].resumed = i == 1 || i == 4;
            flagged.bosses[i].failsafeSkip = i == 2;
            flagged.bosses[i].debugSkip = i == 3;
            flagged.bosses[i].debugOneShot = true;
            flagged.bosses[i].debugInvincible = i < 6;
            flagged.bosses[i].debugFlight = i == 7;
        }

        SetStatsTitle(Loc.T("page.run_complete"));
        // The exact name shows the totals; longer names with this prefix run the timed totals and
        // per-boss sequence.
        if (which == "statsflags")
            StatsPages.Show(flagged, _statsPage);
        else
            _ui.StartCoroutine(OpenBossStatsForTour(flagged));
    }

    /// <summary>
    /// Runs as a coroutine on the UI manager so it can wait for the menu to hide.
    /// </summary>
    private static void StartRun(bool continueRun, bool single = false)
        => _ui.StartCoroutine(StartRunRoutine(continueRun, single));

    private static IEnumerator StartRunRoutine(bool continueRun, bool single)
    {
        // Errors go to the summary line of the page the start came from.
        var summary = single ? _singleSummary : _summary;
        var boss = RunPlan.SingleBoss(Settings);
        // A single fight needs a chosen boss that can be played.
        if (single && (boss == null || !BossCatalog.IsPlayable(boss)))
        {
            if (summary) summary.text = Loc.T("single.pick_playable");
            yield break;
        }
        // A new Boss Rush run needs at least one boss in its plan; a continued run skips this
        // check.
        if (!single && !continueRun && RunPlan.Build(Settings).Count == 0)
        {
            if (summary) summary.text = Loc.T("rush.start.none");
            yield break;
        }
        // If the run cannot be enabled, the menu stays and shows the failure.
        if (!Isolation.EnableRun())
        {
            if (summary) summary.text = Loc.T("common.start_failed");
            yield break;
        }

        // Waits for the menu to finish hiding before handing over to the run.
        yield return MenuKit.HideForGameStart();

        // The resume flag is read and cleared here, so it applies only to this start.
        bool resuming = _resuming;
        _resuming = false;
        if (continueRun) BossRushRun.Continue(_ui, resuming);
        else BossRushRun.StartNew(_ui, single);
    }

    /// <summary>
    /// In row order on the difficulty page; DifficultyHintTick indexes this array by the focused
    /// row.
    /// </summary>
    private static readonly string[] DifficultyHints =
    {
        "difficulty.hint.boss_hp", "difficulty.hint.extra", "difficulty.hint.one_hit", "difficulty.hint.reset",
    };

    /// <summary>Bosses whose lead-in can be skipped, by the game's flag for each.</summary>
    private static readonly string[] PreambleBosses =
    {
        "DefeatedSwampShaman", "defeatedBroodMother", "defeatedAntQueen", "wardBossDefeated",
        "defeatedRoachkeeperChef", "defeatedCrowCourt",
    };

    /// <summary>
    /// Logs a transform's position and scale, plus anchors, rect and pivot when it is a
    /// RectTransform.
    /// </summary>
    internal static void DumpLayout(string label, Transform t)
    {
        var rect = t as RectTransform;
        Plugin.Log.LogInfo($"[Layout] {label}: world={t.position} lossy={t.lossyScale} local={t.localPosition} "
            + (rect != null
                ? $"anchored={rect.anchoredPosition} rect={rect.rect} anchors={rect.anchorMin}-{rect.anchorMax} pivot={rect.pivot}"
                : ""));
    }

    /// <summary>
    /// A Harmony prefix: returning false skips the game's UIGoToMainMenu.
    /// </summary>
    [HarmonyPatch(typeof(UIManager), "UIGoToMainMenu")]
    private static class SkipMainMenuPatch
    {
        /// <summary>
        /// The original runs only when OpenInsteadOfMainMenu opened nothing.
        /// </summary>
        private static bool Prefix(UIManager __instance) => !OpenInsteadOfMainMenu(__instance);
    }
}
