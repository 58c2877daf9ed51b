/*
 * Builds extra menu pages for the title menu by cloning the game's own extras screen, its Credits
 * row button and the fullscreen option row, then filling each clone through a caller-supplied
 * build callback. Init must succeed first, since it stores the UIManager and the three templates
 * that every other method clones from. Open and Refresh run coroutines that hide whatever is
 * showing, call Rebuild to clear and rerun the page's build, relink the screen's MenuButtonList
 * entries, then show the page and set menuState to the custom state. Option changes flow through
 * OptionCallbacks, which Harmony patches on UpdateText and OnPointerClick consult. A further patch
 * on UIGoBack sends back presses to the current page while that state is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BossRush.Menu
{
internal static class MenuKit
{
    /// <summary>
    /// Custom state written to menuState once a page has finished showing; UIGoBackPatch checks for
    /// it, and the close and game-start paths replace it with MAIN_MENU.
    /// </summary>
    public const GlobalEnums.MainMenuState MenuState = (GlobalEnums.MainMenuState)16978;

    /// <summary>
    /// UIManager passed to Init; every coroutine here is started on it, so nothing works before
    /// Init.
    /// </summary>
    static UIManager _ui;
    /// <summary>
    /// Clone sources set by Init: the extras screen, the Credits button inside that screen's
    /// Content, and the parent row of the fullscreen option.
    /// </summary>
    static MenuScreen _screenTemplate;
    static GameObject _buttonTemplate;
    static GameObject _optionTemplate;
    /// <summary>
    /// Maps each option created here to its change handler. Both option patches act only on options
    /// in this map, so the game's own options keep their native behaviour; Rebuild and ClearFree
    /// remove entries for destroyed options.
    /// </summary>
    static readonly Dictionary<UnityEngine.UI.MenuOptionHorizontal, Action<int>> OptionCallbacks = new();
    /// <summary>
    /// Inactive parent created on demand by Holder, where option clones are prepared before being
    /// moved onto a page.
    /// </summary>
    static Transform _holder;
    static readonly MethodInfo FadeOutSprite = AccessTools.Method(typeof(UIManager), "FadeOutSprite");
    /// <summary>
    /// RestoreFades writes this constant back rather than a saved value.
    /// </summary>
    const float NormalFadeSpeed = 3.2f;
    /// <summary>
    /// UIManager whose fade speed FastFades raised; null while fades are at normal speed.
    /// </summary>
    static UIManager _fastFadesOn;
    /// <summary>
    /// Guard shared by overlapping OpenRoutine calls: a later call waits while this is set, but for
    /// no more than 3 seconds of unscaled time after _openingSince.
    /// </summary>
    static bool _opening;
    static float _openingSince;

    static readonly FieldInfo EntriesField = AccessTools.Field(typeof(MenuButtonList), "entries");
    static readonly FieldInfo LastSelectedField = AccessTools.Field(typeof(MenuButtonList), "lastSelected");
    /// <summary>
    /// Every page created since the last Init; SetupActivePatch scans it to find the page that owns
    /// a screen.
    /// </summary>
    static readonly List<MenuPage> Pages = new();

    /// <summary>
    /// Page now on screen, or null while the game's own menus are showing.
    /// </summary>
    public static MenuPage CurrentPage { get; private set; }

    /// <summary>
    /// Returns false and logs which of the three templates is missing; callers must not create
    /// pages after a false result. Clearing Pages and CurrentPage stops the patches from matching
    /// pages built for an earlier UIManager.
    /// </summary>
    public static bool Init(UIManager ui)
    {
        _ui = ui;
        Pages.Clear();
        CurrentPage = null;
        _screenTemplate = ui.extrasMenuScreen;
        var credits = ui.extrasMenuScreen ? ui.extrasMenuScreen.transform.Find("Content/Credits") : null;
        _buttonTemplate = credits ? credits.gameObject : null;
        _optionTemplate = ui.fullscreenMenuOption ? ui.fullscreenMenuOption.transform.parent.gameObject : null;
        if (!_screenTemplate || !_buttonTemplate || !_optionTemplate)
        {
            Plugin.Log.LogError($"MenuKit templates missing: screen={(bool)_screenTemplate} button={(bool)_buttonTemplate} option={(bool)_optionTemplate}");
            return false;
        }

        return true;
    }

    static readonly FieldInfo IsTopLevelField = AccessTools.Field(typeof(MenuButtonList), "isTopLevelMenu");
    /// <summary>
    /// MenuButtonList's private nested entry type; Relink and CloneMainMenuButton create instances
    /// of it through reflection.
    /// </summary>
    static readonly Type EntryType = AccessTools.Inner(typeof(MenuButtonList), "Entry");
    static readonly FieldInfo EntrySelectableField = AccessTools.Field(EntryType, "selectable");

    /// <summary>
    /// Clones the template screen beside the original and returns an empty page. The build callback
    /// is only stored here: it runs on every Open or Refresh through Rebuild, so it must be safe to
    /// run repeatedly.
    /// </summary>
    public static MenuPage CreatePage(string name, string titleKey, MenuPage parent, Action<MenuPage> build)
    {
        var go = UnityEngine.Object.Instantiate(_screenTemplate.gameObject, _screenTemplate.transform.parent, false);
        go.name = name;
        go.SetActive(false);

        // The title key is captured in a delegate rather than resolved once, and ApplyTitle reads
        // it again on each rebuild.
        var page = new MenuPage { TitleText = () => Loc.T(titleKey), Parent = parent, Build = build, Screen = go.GetComponent<MenuScreen>() };
        Pages.Add(page);
        var rt = (RectTransform)go.transform;

        // Cheat code listener and import save prompt belong to the template screen — not ours.
        foreach (var n in new[] { "CheatCodeListener", "ImportSavePrompt" })
        {
            var c = rt.Find(n);
            if (c) UnityEngine.Object.DestroyImmediate(c.gameObject);
        }

        page.Content = (RectTransform)rt.Find("Content");
        // Children() takes a snapshot first, because destroying children while enumerating the
        // transform would change the sequence being walked.
        foreach (var child in page.Content.Children()) UnityEngine.Object.DestroyImmediate(child.gameObject);
        // The "Credits" group's height is what rows are tiled within. Use nearly all of the stage.
        page.Content.sizeDelta = new Vector2(page.Content.sizeDelta.x, 860f);
        // Pairs with the 860 height above, moving the tiled area down slightly so the rows clear
        // the title.
        page.Content.anchoredPosition = new Vector2(page.Content.anchoredPosition.x, -30f);
        var title = rt.Find("Title");
        if (title)
        {
            StripLocalisation(title.gameObject);
            title.GetComponent<UnityEngine.UI.Text>().text = page.Title;
        }

        var back = page.Screen.backButton;
        // Its native prefab's EventTrigger has its own handler for the submit event, which would run the navigation-style goto.
        UnityEngine.Object.DestroyImmediate(back.GetComponent<EventTrigger>());
        back.OnSubmitPressed = new UnityEngine.Events.UnityEvent();
        back.OnSubmitPressed.AddListener(() => GoBack(page));
        // The cancel action is also consulted by the back button in navigation mode, where it goes out the native (broken) way.
        back.cancelAction = GlobalEnums.CancelAction.EmitEvent;
        page.Back = back;
        // Parent for free-placed elements; ClearFree empties it on each rebuild.
        page.Free = UiArt.AddRect(rt, "Free", Vector2.zero, Vector2.zero);

        IsTopLevelField.SetValue(go.GetComponent<MenuButtonList>(), false);
        return page;
    }

    /// <summary>
    /// Copies the children into a list so callers can destroy them during the loop.
    /// </summary>
    internal static IEnumerable<Transform> Children(this Transform t)
    {
        var list = new List<Transform>();
        foreach (Transform c in t) list.Add(c);
        return list;
    }

    /// <summary>
    /// The clone goes under Content, so the screen's vertical layout places it. Its position in
    /// Rows follows call order, and that order sets the up/down sequence Relink gives the button
    /// list. The EventTrigger is destroyed and OnSubmitPressed is replaced, so submitting runs only
    /// onSubmit.
    /// </summary>
    public static UnityEngine.UI.MenuButton AddButton(MenuPage page, string label, Action onSubmit)
    {
        var go = UnityEngine.Object.Instantiate(_buttonTemplate, page.Content, false);
        go.name = "Row_" + label;
        var button = go.GetComponentInChildren<UnityEngine.UI.MenuButton>(true);
        StripLocalisation(go);
        UnityEngine.Object.DestroyImmediate(button.GetComponent<EventTrigger>());
        button.OnSubmitPressed = new UnityEngine.Events.UnityEvent();
        button.OnSubmitPressed.AddListener(() => onSubmit());
        button.GetComponentInChildren<UnityEngine.UI.Text>(true).text = label;
        // The cancel action is also consulted by the back button in navigation mode, where it goes out the native (broken) way.
        button.cancelAction = GlobalEnums.CancelAction.EmitEvent;
        page.Rows.Add(button);
        return button;
    }

    /// <summary>
    /// Created on first use as an inactive child of the UIManager, and created again if it has
    /// since been destroyed. Returns null before Init, in which case AddOption clones straight into
    /// the page content.
    /// </summary>
    static Transform Holder
    {
        get
        {
            if (_holder || !_ui) return _holder;
            var holder = new GameObject("BossRushCloneHolder");
            holder.SetActive(false);
            holder.transform.SetParent(_ui.transform, false);
            _holder = holder.transform;
            return _holder;
        }
    }

    /// <summary>
    /// An empty options array is replaced by a single "-", so the clamp always has a valid range.
    /// For example, with three options a selected value of 5 becomes 2 and -1 becomes 0. The row is
    /// moved onto the page only after it has been configured and registered.
    /// </summary>
    public static UnityEngine.UI.MenuOptionHorizontal AddOption(MenuPage page, string label, string[] options, int selected, Action<int> onChange)
    {
        // The clone is made under an inactive holder, so its MenuSetting and apply button are stripped before it is ever active.
        var go = UnityEngine.Object.Instantiate(_optionTemplate, Holder ? Holder : page.Content, false);
        go.name = "Row_" + label;
        var option = go.GetComponentInChildren<UnityEngine.UI.MenuOptionHorizontal>(true);
        StripLocalisation(go);
        var setting = option.GetComponent<MenuSetting>();
        if (setting) UnityEngine.Object.DestroyImmediate(setting);
        option.menuSetting = null;
        var applyButton = option.transform.Find("ApplyButton");
        if (applyButton) UnityEngine.Object.DestroyImmediate(applyButton.gameObject);
        option.applyButton = null;
        // With the MenuSetting and apply button gone, each scroll counts as the applied change,
        // and callers learn of it only through OptionCallbacks.
        option.applySettingOn = UnityEngine.UI.MenuOptionHorizontal.ApplyOnType.Scroll;
        option.localizeText = false;
        option.cancelAction = GlobalEnums.CancelAction.EmitEvent;

        var labelText = option.transform.Find("Label");
        if (labelText)
        {
            var text = labelText.GetComponent<UnityEngine.UI.Text>();
            text.text = label + ":";
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        option.optionList = options.Length > 0 ? options : new[] { "-" };
        option.selectedOptionIndex = Mathf.Clamp(selected, 0, option.optionList.Length - 1);
        if (option.optionText) option.optionText.text = option.optionList[option.selectedOptionIndex];
        // Sets up width delegates for the label and value text.
        FitRow(option);
        OptionCallbacks[option] = onChange;
        page.Rows.Add(option);

        go.transform.SetParent(page.Content, false);
        return option;
    }

    /// <summary>
    /// Wraps onChange so every change also clears and redraws the icon strip and recolours the
    /// label. With the defaults (row 960, label 370, value hidden), the strip is 960 - 370 - 0 - 20
    /// = 570 wide and starts at x = 380. With showValue it narrows to 960 - 370 - 200 - 20 = 370.
    /// </summary>
    public static UnityEngine.UI.MenuOptionHorizontal AddIconOption(MenuPage page, string label, string[] options, int selected,
        Action<int> onChange, Action<int, RectTransform> draw, bool showValue = false, float rowWidth = 960f,
        float labelWidth = 370f, bool highlightMax = false)
    {
        RectTransform strip = null;
        UnityEngine.UI.Text labelText = null;
        var option = AddOption(page, label, options, selected, i =>
        {
            onChange(i);
            // strip and labelText are assigned only after AddOption returns, so these null checks
            // let the wrapper run safely before then.
            if (strip)
            {
                foreach (var child in strip.Children()) UnityEngine.Object.DestroyImmediate(child.gameObject);
                draw(i, strip);
            }
            // Only the last option index counts as the maximum; any other index resets the label
            // to white.
            if (highlightMax && labelText) labelText.color = i == options.Length - 1 ? MaxColor : Color.white;
        });
        labelText = option.transform.Find("Label")?.GetComponent<UnityEngine.UI.Text>();
        if (highlightMax && labelText && selected == options.Length - 1) labelText.color = MaxColor;
        var row = (RectTransform)option.transform;
        row.sizeDelta = new Vector2(rowWidth, 70f);
        if (option.transform.Find("Label") is RectTransform labelRt)
        {
            labelRt.sizeDelta = new Vector2(labelWidth, labelRt.sizeDelta.y);
            // Places the label's centre half its width along, so its left edge sits at the row's
            // left and the strip can start just past it.
            labelRt.anchoredPosition = new Vector2(labelWidth / 2f, labelRt.anchoredPosition.y);
            var labelTextComponent = labelRt.GetComponent<UnityEngine.UI.Text>();
            if (labelTextComponent) labelTextComponent.alignment = TextAnchor.MiddleLeft;
            FitWidth(labelTextComponent, labelWidth);
        }
        var valueShown = 0f;
        if (option.optionText)
        {
            if (showValue)
            {
                valueShown = 200f;
                var valueRt = option.optionText.rectTransform;
                valueRt.sizeDelta = new Vector2(valueShown, valueRt.sizeDelta.y);
                // Places the value's centre half its width in from the right, so it ends flush
                // with the row's right side.
                valueRt.anchoredPosition = new Vector2(-valueShown / 2f, valueRt.anchoredPosition.y);
                FitWidth(option.optionText, valueShown);
            }
            else option.optionText.color = Color.clear;
        }
        strip = UiArt.AddRect(row, "Icons", new Vector2(rowWidth - labelWidth - valueShown - 20f, 64f), Vector2.zero);
        strip.anchorMin = strip.anchorMax = new Vector2(0f, 0.5f);
        strip.pivot = new Vector2(0f, 0.5f);
        strip.anchoredPosition = new Vector2(labelWidth + 10f, 0);
        // First draw uses the clamped index, not the raw selected argument.
        draw(option.selectedOptionIndex, strip);
        return option;
    }

    // Placed in a free position, and not part of the up/down column.
    public static UnityEngine.UI.MenuOptionHorizontal AddFreeOption(MenuPage page, Transform parent, Vector2 pos, float width,
        string label, string[] options, int selected, Action<int> onChange, float labelWidth = 200f)
    {
        var option = AddOption(page, label, options, selected, onChange);
        page.Rows.Remove(option);
        page.FreeSelectables.Add(option);
        var row = (RectTransform)option.transform.parent;
        row.SetParent(parent, false);
        row.pivot = row.anchorMax = row.anchorMin = new Vector2(0.5f, 0.5f);
        row.anchoredPosition = pos;
        row.sizeDelta = new Vector2(width, 70f);
        var opt = (RectTransform)option.transform;
        opt.pivot = opt.anchorMax = opt.anchorMin = new Vector2(0.5f, 0.5f);
        opt.anchoredPosition = Vector2.zero;
        opt.sizeDelta = new Vector2(width, 70f);
        if (option.transform.Find("Label") is RectTransform labelRt)
        {
            labelRt.sizeDelta = new Vector2(labelWidth, labelRt.sizeDelta.y);
            labelRt.anchoredPosition = new Vector2(labelWidth / 2f, labelRt.anchoredPosition.y);
            labelRt.GetComponent<UnityEngine.UI.Text>().alignment = TextAnchor.MiddleLeft;
        }
        return option;
    }

    /// <summary>
    /// Reuses the text's FitText if it has one, otherwise adds one. A later call therefore replaces
    /// the earlier width. A null text is ignored.
    /// </summary>
    public static void FitWidth(UnityEngine.UI.Text text, Func<float> width)
    {
        if (!text) return;
        var fit = text.GetComponent<FitText>();
        if (!fit) fit = text.gameObject.AddComponent<FitText>();
        fit.Width = width;
    }

    /// <summary>
    /// Fixed-width form of the delegate overload.
    /// </summary>
    public static void FitWidth(UnityEngine.UI.Text text, float width) => FitWidth(text, () => width);

    /// <summary>
    /// The label gets the span minus the widest option minus 30, but never less than 40% of the
    /// span. For a span of 800 with a widest option of 300, that is max(320, 470) = 470; with a
    /// widest option of 600 it is max(320, 170) = 320. The value gets what the label's preferred
    /// width leaves.
    /// </summary>
    static void FitRow(UnityEngine.UI.MenuOptionHorizontal option)
    {
        var label = option.transform.Find("Label")?.GetComponent<UnityEngine.UI.Text>();
        var value = option.optionText;
        if (!label || !value) return;

        // The label gets the row's span less the widest option, the value what the label leaves of it.
        (Font font, int size, int count, float widest) measured = default;
        // Distance in parent space from the label's left edge to the value's right edge,
        // recomputed on each call so it follows later resizing.
        float Span() => RightEdge(value.rectTransform) - LeftEdge(label.rectTransform);
        FitWidth(label, () =>
        {
            // The widest option is measured again only when the value's font, font size or option
            // count changes.
            if (value.font != measured.font || value.fontSize != measured.size || option.optionList.Length != measured.count)
                measured = (value.font, value.fontSize, option.optionList.Length,
                    option.optionList.Max(o => PreferredWidth(value, o)) * value.rectTransform.localScale.x);
            var shown = Span();
            return Mathf.Max(shown * 0.4f, shown - measured.widest - 30f);
        });
        FitWidth(value, () => Span() - label.preferredWidth * label.rectTransform.localScale.x - 30f);
    }

    /// <summary>
    /// Treats null as an empty string. Dividing by pixelsPerUnit turns generator pixels into the
    /// text's own units.
    /// </summary>
    static float PreferredWidth(UnityEngine.UI.Text text, string s) =>
        text.cachedTextGeneratorForLayout.GetPreferredWidth(s ?? "", text.GetGenerationSettings(Vector2.zero)) / text.pixelsPerUnit;

    // A button cloned from the row template, placed freely and emptied of its text and cursors.
    public static UnityEngine.UI.MenuButton AddImageButton(MenuPage page, Transform parent, Vector2 pos, Vector2 size, Action onSubmit)
    {
        var go = UnityEngine.Object.Instantiate(_buttonTemplate, parent, false);
        go.name = "ImageButton";
        var rt = (RectTransform)go.transform;
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var button = go.GetComponentInChildren<UnityEngine.UI.MenuButton>(true);
        StripLocalisation(go);
        UnityEngine.Object.DestroyImmediate(button.GetComponent<EventTrigger>());
        button.OnSubmitPressed = new UnityEngine.Events.UnityEvent();
        button.OnSubmitPressed.AddListener(() => onSubmit());
        button.cancelAction = GlobalEnums.CancelAction.EmitEvent;
        var brt = (RectTransform)button.transform;
        brt.pivot = brt.anchorMax = brt.anchorMin = new Vector2(0.5f, 0.5f);
        brt.anchoredPosition = Vector2.zero;
        brt.sizeDelta = size;
        // The cursors are hidden and their references cleared, so the button shows no cursor when
        // selected.
        foreach (var cursor in new[] { button.leftCursor, button.rightCursor }) if (cursor) cursor.gameObject.SetActive(false);
        button.leftCursor = button.rightCursor = null;
        button.gameObject.AddComponent<SelectGrow>();
        var text = button.GetComponentInChildren<UnityEngine.UI.Text>(true);
        // The ContentSizeFitter is removed and the text stretched over the whole button, so label
        // text set later, as in AddTextButton, fills the button's area instead of resizing itself.
        if (text)
        {
            var fitter = text.GetComponent<UnityEngine.UI.ContentSizeFitter>();
            if (fitter) UnityEngine.Object.DestroyImmediate(fitter);
            text.text = "";
            var trt = text.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.sizeDelta = Vector2.zero; trt.anchoredPosition = Vector2.zero;
        }
        page.FreeSelectables.Add(button);
        return button;
    }

    /// <summary>
    /// Builds on AddImageButton and then restores a label. Removing ChangeTextFontScaleOnHandHeld
    /// keeps the given font size from being altered.
    /// </summary>
    public static UnityEngine.UI.MenuButton AddTextButton(MenuPage page, Transform parent, Vector2 pos, Vector2 size, string label, int fontSize, Action onSubmit)
    {
        var button = AddImageButton(page, parent, pos, size, onSubmit);
        var text = button.GetComponentInChildren<UnityEngine.UI.Text>(true);
        if (text)
        {
            text.text = label;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var fit = text.GetComponent<ChangeTextFontScaleOnHandHeld>();
            if (fit) UnityEngine.Object.DestroyImmediate(fit);
        }
        return button;
    }

    /// <summary>
    /// Inactive or null selectables are skipped; otherwise the selection is highlighted without a
    /// sound.
    /// </summary>
    public static void Select(UnityEngine.UI.Selectable s)
    {
        if (s && s.gameObject.activeInHierarchy) UIManager.HighlightSelectableNoSound(s);
    }

    // A text component with the game's own font, centre anchored so it can be positioned explicitly.
    public static UnityEngine.UI.Text AddLabel(Transform parent, string text, Vector2 pos, Vector2 size, int fontSize = 36, TextAnchor alignment = TextAnchor.MiddleCenter)
    {
        // Takes its font from the first Text in the option template, including inactive children;
        // the font stays null if there is none.
        var font = _optionTemplate.GetComponentInChildren<UnityEngine.UI.Text>(true)?.font;
        var go = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Text)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var t = go.GetComponent<UnityEngine.UI.Text>();
        t.font = font;
        t.fontSize = fontSize;
        t.alignment = alignment;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Labels never catch pointer events, so buttons beneath them still receive clicks.
        t.raycastTarget = false;
        t.text = text;
        return t;
    }

    /// <summary>
    /// Order matters. Callbacks leave the map before their rows are destroyed, and the build runs
    /// on an empty page. Spacing, links and default highlight are set only after the build, since
    /// they depend on what it added.
    /// </summary>
    static void Rebuild(MenuPage page)
    {
        foreach (var s in page.Rows)
            if (s && s is UnityEngine.UI.MenuOptionHorizontal o) OptionCallbacks.Remove(o);
        page.Rows.Clear();
        page.Focus = null;
        page.HideBack = false;
        foreach (var child in page.Content.Children()) UnityEngine.Object.DestroyImmediate(child.gameObject);
        ClearFree(page);
        ApplyTitle(page);
        page.Build?.Invoke(page);

        // Rows are tiled over the page's height, so rows of different counts still fit.
        var content = page.Content.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        // Spacing is (height - 100) / (rows - 1), capped at 105. With 860 and 5 rows, 760 / 4 =
        // 190 gives 105; with 10 rows it is 760 / 9 ≈ 84.4. With one row or none, the spacing
        // stays as it was.
        if (content && page.Rows.Count > 1) content.spacing = Mathf.Min(105f, (page.Content.sizeDelta.y - 100f) / (page.Rows.Count - 1));

        Relink(page);
        // A menu remembers its own last selection, and re-entering it would restore an entry from the page before.
        var list = page.Screen.GetComponent<MenuButtonList>();
        list.ClearLastSelected();
        // Focus is stored only as a MenuSelectable; any other type is stored as null.
        if (page.Focus) LastSelectedField.SetValue(list, page.Focus as UnityEngine.UI.MenuSelectable);
        if (page.Back) page.Back.gameObject.SetActive(!page.HideBack);
        // When no Focus was set, AllSelectables must hold at least one element, because First()
        // throws on an empty sequence.
        page.Screen.defaultHighlight = page.Focus ? page.Focus : page.AllSelectables.First();
    }

    /// <summary>
    /// A fixed text replaces the localised delegate, so later rebuilds keep showing it.
    /// </summary>
    public static void SetTitle(MenuPage page, string text)
    {
        page.TitleText = () => text;
        ApplyTitle(page);
    }

    static void ApplyTitle(MenuPage page)
    {
        var title = page.Screen ? page.Screen.transform.Find("Title") : null;
        if (title) title.GetComponent<UnityEngine.UI.Text>().text = page.Title;
    }

    /// <summary>
    /// Destroys everything under Free, including labels that were never in FreeSelectables.
    /// </summary>
    public static void ClearFree(MenuPage page)
    {
        foreach (var s in page.FreeSelectables)
            if (s is UnityEngine.UI.MenuOptionHorizontal o) OptionCallbacks.Remove(o);
        page.FreeSelectables.Clear();
        foreach (var child in page.Free.Children()) UnityEngine.Object.DestroyImmediate(child.gameObject);
    }

    /// <summary>
    /// Replaces the button list's entries with the page's non-null selectables in AllSelectables
    /// order. SetupActive runs only while the screen is active, and it also fires SetupActivePatch,
    /// which reapplies the page's own navigation.
    /// </summary>
    public static void Relink(MenuPage page)
    {
        var all = page.AllSelectables.Where(s => s).ToList();
        var entries = Array.CreateInstance(EntryType, all.Count);
        for (var i = 0; i < all.Count; i++)
        {
            var entry = Activator.CreateInstance(EntryType, true);
            EntrySelectableField.SetValue(entry, all[i]);
            entries.SetValue(entry, i);
        }
        var list = page.Screen.GetComponent<MenuButtonList>();
        EntriesField.SetValue(list, entries);
        if (page.Screen.gameObject.activeInHierarchy) list.SetupActive();
    }

    /// <summary>
    /// Switches to explicit navigation. A null direction keeps its existing target, so passing null
    /// cannot clear a link.
    /// </summary>
    public static void Link(UnityEngine.UI.Selectable s, UnityEngine.UI.Selectable up = null, UnityEngine.UI.Selectable down = null,
        UnityEngine.UI.Selectable left = null, UnityEngine.UI.Selectable right = null)
    {
        if (!s) return;
        var nav = s.navigation;
        nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
        if (up) nav.selectOnUp = up;
        if (down) nav.selectOnDown = down;
        if (left) nav.selectOnLeft = left;
        if (right) nav.selectOnRight = right;
        s.navigation = nav;
    }

    // Stick/D-pad movement across the free element area.
    public static UnityEngine.UI.Selectable Nearest(UnityEngine.UI.Selectable from, IEnumerable<UnityEngine.UI.Selectable> candidates, Vector2 dir)
    {
        var origin = (Vector2)from.transform.position;
        UnityEngine.UI.Selectable best = null;
        var bestScore = float.MaxValue;
        foreach (var c in candidates)
        {
            if (!c || c == from) continue;
            var delta = (Vector2)c.transform.position - origin;
            var along = Vector2.Dot(delta, dir);
            if (along <= 0.01f) continue;
            var across = Mathf.Abs(Vector2.Dot(delta, new Vector2(-dir.y, dir.x)));
            var score = along + across * 2f;
            if (score < bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    public static void Open(MenuPage page) => _ui.StartCoroutine(OpenRoutine(page));

    // The fades have to be returned to normal the right way round: after one that never ran (a dialogue or save prompt the menu closed from),
    // "originally" is the fast one, and every fade after it would be too.
    public static void FastFades(UIManager ui)
    {
        if (!ui) return;
        // Records the UIManager so RestoreFades resets the same instance.
        ui.MENU_FADE_SPEED = 1000f;
        _fastFadesOn = ui;
    }

    public static void RestoreFades()
    {
        if (_fastFadesOn) _fastFadesOn.MENU_FADE_SPEED = NormalFadeSpeed;
        _fastFadesOn = null;
    }

    /// <summary>
    /// Hides and shows the same page, rebuilding it in between.
    /// </summary>
    public static void Refresh(MenuPage page) => _ui.StartCoroutine(SwapRoutine(page, page));

    /// <summary>
    /// Input stays stopped from the start of the hide until the new page is shown. Rebuild runs
    /// while no page is visible, so a half-built page is never seen.
    /// </summary>
    static IEnumerator OpenRoutine(MenuPage page)
    {
        while (_opening && Time.unscaledTime - _openingSince < 3f) yield return null;
        _opening = true;
        _openingSince = Time.unscaledTime;
        var ih = GameManager.instance.inputHandler;
        ih.StopUIInput();
        if (CurrentPage != null) yield return _ui.StartCoroutine(_ui.HideMenu(CurrentPage.Screen, true));
        // From the title screen: fade out its title, subtitle and buttons the way the game does.
        else if (_ui.menuState == GlobalEnums.MainMenuState.MAIN_MENU)
        {
            // The sprite fade is started without waiting, so it runs alongside the canvas fade
            // below.
            _ui.StartCoroutine((IEnumerator)FadeOutSprite.Invoke(_ui, new object[] { _ui.gameTitle }));
            _ui.subtitleFSM.SendEvent("FADE OUT");
            yield return _ui.StartCoroutine(_ui.FadeOutCanvasGroup(_ui.mainMenuScreen, true, false));
        }
        Rebuild(page);
        CurrentPage = page;
        yield return _ui.StartCoroutine(_ui.ShowMenu(page.Screen));
        // Set only after ShowMenu, so UIGoBackPatch takes over only once the page is fully
        // visible.
        _ui.menuState = MenuState;
        ih.StartUIInput();
        _opening = false;
    }

    /// <summary>
    /// Unlike OpenRoutine, this neither stops UI input nor uses the _opening guard.
    /// </summary>
    static IEnumerator SwapRoutine(MenuPage from, MenuPage to)
    {
        yield return _ui.StartCoroutine(_ui.HideMenu(from.Screen, true));
        Rebuild(to);
        CurrentPage = to;
        yield return _ui.StartCoroutine(_ui.ShowMenu(to.Screen));
        _ui.menuState = MenuState;
    }

    public static void GoBack(MenuPage page)
    {
        // OnBack runs before leaving, whether the page has a parent or not.
        page.OnBack?.Invoke();
        if (page.Parent != null)
        {
            Open(page.Parent);
            return;
        }

        // Top-level page: return to the real main menu through the game's own routines.
        _ui.StartCoroutine(CloseToMainMenu(page));
    }

    static IEnumerator CloseToMainMenu(MenuPage page)
    {
        yield return _ui.StartCoroutine(_ui.HideMenu(page.Screen, true));
        CurrentPage = null;
        // Cleared before GoToMainMenu runs, so UIGoBackPatch no longer intercepts back presses
        // during the return.
        _ui.menuState = GlobalEnums.MainMenuState.MAIN_MENU;
        yield return _ui.StartCoroutine(_ui.GoToMainMenu());
    }

    // Hides the current page when a game is started from it.
    public static IEnumerator HideForGameStart()
    {
        // Clears CurrentPage and the state before the hide starts, so back presses are handled
        // natively from then on.
        if (CurrentPage == null) yield break;
        var page = CurrentPage;
        CurrentPage = null;
        _ui.menuState = GlobalEnums.MainMenuState.MAIN_MENU;
        yield return _ui.StartCoroutine(_ui.HideMenu(page.Screen, true));
    }

    // A copy of the main menu's options button, inserted into the main menu's button list.
    public static UnityEngine.UI.MenuButton CloneMainMenuButton(UIManager ui, string name, string label, int siblingIndex, Action onSubmit)
    {
        var options = ui.mainMenuButtons;
        var go = UnityEngine.Object.Instantiate(options.optionsButton.gameObject, options.transform, false);
        go.name = name;
        // The insert index below assumes entry order matches the buttons' sibling order. With 4
        // entries and siblingIndex 6, the entry is appended at 4.
        go.transform.SetSiblingIndex(siblingIndex);
        StripLocalisation(go);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<EventTrigger>());

        var button = go.GetComponent<UnityEngine.UI.MenuButton>();
        button.OnSubmitPressed = new UnityEngine.Events.UnityEvent();
        button.OnSubmitPressed.AddListener(() => onSubmit());
        go.GetComponentInChildren<UnityEngine.UI.Text>(true).text = label;

        var list = options.GetComponent<MenuButtonList>();
        var entries = new List<object>((object[])EntriesField.GetValue(list));
        var entry = Activator.CreateInstance(EntryType, true);
        EntrySelectableField.SetValue(entry, button);
        entries.Insert(Mathf.Min(siblingIndex, entries.Count), entry);
        // The entries field holds an array of the nested type, so a new array of that exact type
        // is built instead of assigning the list.
        var arr = Array.CreateInstance(EntryType, entries.Count);
        for (var i = 0; i < entries.Count; i++) arr.SetValue(entries[i], i);
        EntriesField.SetValue(list, arr);
        list.SetupActive();
        return button;
    }

    static void StripLocalisation(GameObject go)
    {
        // Includes inactive children, and runs before any text is set on the clone.
        foreach (var c in go.GetComponentsInChildren<AutoLocalizeTextUI>(true))
            UnityEngine.Object.DestroyImmediate(c);
    }

    [HarmonyPatch(typeof(UnityEngine.UI.MenuOptionHorizontal), "OnPointerClick")]
    static class OptionClickPatch
    {
        // The clicked side is the direction moved, as on the keyboard.
        static bool Prefix(UnityEngine.UI.MenuOptionHorizontal __instance, PointerEventData eventData)
        {
            // Options not registered here, and non-interactable ones, fall through to the game's
            // own click handling.
            if (!OptionCallbacks.ContainsKey(__instance) || !__instance.interactable) return true;
            var rt = (RectTransform)__instance.transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, eventData.pressEventCamera, out var local);
            var direction = local.x < rt.rect.center.x ? MoveDirection.Left : MoveDirection.Right;
            // Clicks left of the rect's centre move left, and clicks on or right of it move right;
            // the native handler is skipped.
            MoveOption?.Invoke(__instance, new object[] { direction });
            return false;
        }
    }

    /// <summary>
    /// Private option-stepping method invoked by OptionClickPatch.
    /// </summary>
    static readonly MethodInfo MoveOption = AccessTools.Method(typeof(UnityEngine.UI.MenuOptionHorizontal), "MoveOption");

    // Parent-space x of a rect's left edge / right edge, including its own scale.
    internal static float LeftEdge(RectTransform rt) => rt.localPosition.x + rt.rect.xMin * rt.localScale.x;
    internal static float RightEdge(RectTransform rt) => rt.localPosition.x + rt.rect.xMax * rt.localScale.x;

    // Label colour of an option set to its highest value.
    public static readonly Color MaxColor = new Color(1f, 0.82f, 0.32f);

    [HarmonyPatch(typeof(UnityEngine.UI.MenuOptionHorizontal), "UpdateText")]
    static class OptionChangedPatch
    {
        /// <summary>
        /// Passes the new index to the registered handler only when it lies inside optionList.
        /// </summary>
        static void Postfix(UnityEngine.UI.MenuOptionHorizontal __instance)
        {
            if (OptionCallbacks.TryGetValue(__instance, out var onChange)
                && __instance.optionList != null
                && __instance.selectedOptionIndex >= 0
                && __instance.selectedOptionIndex < __instance.optionList.Length)
                onChange(__instance.selectedOptionIndex);
        }
    }

    // Lets a page re-apply its own navigation whenever its screen's button list is set up.
    // The page is matched by its screen's GameObject.
    [HarmonyPatch(typeof(MenuButtonList), "SetupActive")]
    static class SetupActivePatch
    {
        /// <summary>
        /// Every registered page whose screen is this list's object gets its Navigate callback.
        /// </summary>
        static void Postfix(MenuButtonList __instance)
        {
            foreach (var page in Pages)
                if (page.Navigate != null && page.Screen && page.Screen.gameObject == __instance.gameObject) page.Navigate(page);
        }
    }

    [HarmonyPatch(typeof(UIManager), "UIGoBack")]
    static class UIGoBackPatch
    {
        /// <summary>
        /// Intercepts only while a page is current and the custom state is set. A page with
        /// HideBack reports the press as handled without doing anything; otherwise the screen's own
        /// GoBack result is returned and the native method is skipped.
        /// </summary>
        static bool Prefix(UIManager __instance, ref bool __result)
        {
            if (__instance.menuState != MenuState || CurrentPage == null) return true;
            __result = CurrentPage.HideBack || CurrentPage.Screen.GoBack();
            return false;
        }
    }

}
}
