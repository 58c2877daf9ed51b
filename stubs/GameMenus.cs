// Stand-in for the host: the game's title menu (not the game's own code). UIManager.Start builds
// a plain version of what the plug-in clones: the main menu buttons, the extras screen (Title,
// Content/Credits, Back), the fullscreen option row and a save slot showing five masks. Show/Hide
// just switch screens on and off.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuSetting : MonoBehaviour { }
public class AutoLocalizeTextUI : MonoBehaviour { }
public class ChangeTextFontScaleOnHandHeld : MonoBehaviour { }

/// <summary>Up/down list of a screen's selectables; SetupActive links them and selects the first.</summary>
public class MenuButtonList : MonoBehaviour
{
    private class Entry { private Selectable selectable; public Selectable Selectable => selectable; }
    private Entry[] entries = Array.Empty<Entry>();
    private MenuSelectable lastSelected;
    private bool isTopLevelMenu = true;

    public IEnumerable<Selectable> Selectables => entries.Select(e => e.Selectable).Where(s => s);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupActive()
    {
        var list = Selectables.Where(s => s.gameObject.activeInHierarchy).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var nav = list[i].navigation;
            if (nav.mode == Navigation.Mode.Explicit) continue;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = list[(i + list.Count - 1) % list.Count];
            nav.selectOnDown = list[(i + 1) % list.Count];
            list[i].navigation = nav;
        }
    }

    public void ClearLastSelected() => lastSelected = null;
}

public class MenuScreen : MonoBehaviour
{
    public MenuButton backButton;
    public Selectable defaultHighlight;

    /// <summary>What the game's cancel input does on a screen: press its back button.</summary>
    public bool GoBack()
    {
        if (!backButton || !backButton.gameObject.activeInHierarchy) return false;
        backButton.OnSubmitPressed.Invoke();
        return true;
    }
}

public class MainMenuOptions : MonoBehaviour
{
    public MenuButton startButton, optionsButton, extrasButton, quitButton;
}

public class SaveSlotButton : MonoBehaviour
{
    public SaveProfileHealthBar healthSlots;
    public SaveProfileSilkBar silkBar;
}
public class SaveProfileHealthBar : MonoBehaviour
{
    internal Image healthTemplate;
    public int Shown;
    /// <summary>Adds one copy of the template beside it per mask; earlier copies are not removed.</summary>
    public void ShowHealth(int masks, bool steelSoul, string crestId)
    {
        Shown = masks;
        for (int i = 0; i < masks; i++) Instantiate(healthTemplate.gameObject, healthTemplate.transform.parent).SetActive(true);
    }
}
public class SaveProfileSilkBar : MonoBehaviour
{
    public int Shown;
    public void ShowSilk(bool broken, int maxSilk, bool cursed) => Shown = maxSilk;
}

public class UIManager : MonoBehaviour
{
    public static UIManager instance => _instance ? _instance : null;
    private static UIManager _instance;

    public MainMenuState menuState = MainMenuState.MAIN_MENU;
    public MainMenuOptions mainMenuButtons;
    public MenuScreen extrasMenuScreen;
    public MenuOptionHorizontal fullscreenMenuOption;
    public CanvasGroup mainMenuScreen;
    public Canvas UICanvas;
    public SpriteRenderer gameTitle;
    public PlayMakerFSM subtitleFSM;
    public SaveSlotButton slotOne;
    public float MENU_FADE_SPEED = 3.2f;

    private void Awake() { _instance = this; }

    /// <summary>Builds the title menu. The plug-in patches this to add its own button.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (mainMenuButtons) return;
        var canvas = new GameObject("UICanvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        UICanvas = canvas.GetComponent<Canvas>();
        if (!EventSystem.current) EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();

        var main = Rect("MainMenuScreen", canvas.transform);
        mainMenuScreen = main.gameObject.AddComponent<CanvasGroup>();
        var buttons = Rect("MainMenuButtons", main);
        mainMenuButtons = buttons.gameObject.AddComponent<MainMenuOptions>();
        mainMenuButtons.startButton = Button(buttons, "StartGameButton", "Start Game");
        mainMenuButtons.optionsButton = Button(buttons, "OptionsButton", "Options");
        mainMenuButtons.extrasButton = Button(buttons, "ExtrasButton", "Extras");
        mainMenuButtons.quitButton = Button(buttons, "QuitGameButton", "Quit Game");
        SetEntries(buttons.gameObject.AddComponent<MenuButtonList>(), buttons.GetComponentsInChildren<MenuButton>(true));
        gameTitle = Rect("Title", main).gameObject.AddComponent<SpriteRenderer>();
        subtitleFSM = main.gameObject.AddComponent<PlayMakerFSM>();

        var extras = Rect("ExtrasMenuScreen", canvas.transform);
        extras.gameObject.SetActive(false);
        extrasMenuScreen = extras.gameObject.AddComponent<MenuScreen>();
        Label(extras, "Title", "Extras");
        var content = Rect("Content", extras);
        content.gameObject.AddComponent<VerticalLayoutGroup>();
        Button(content, "Credits", "Credits");
        extrasMenuScreen.backButton = Button(extras, "BackButton", "Back");
        extras.gameObject.AddComponent<MenuButtonList>();

        var options = Rect("VideoMenuScreen", canvas.transform);
        options.gameObject.SetActive(false);
        var row = Rect("FullscreenSetting", options);
        var option = Rect("FullscreenOption", row);
        option.gameObject.AddComponent<MenuSetting>();
        fullscreenMenuOption = option.gameObject.AddComponent<MenuOptionHorizontal>();
        Label(option, "Label", "Fullscreen");
        fullscreenMenuOption.optionText = Label(option, "Value", "On");
        fullscreenMenuOption.optionList = new[] { "Off", "On" };
        Button(option, "ApplyButton", "Apply");
        var slot = Rect("SlotOne", options).gameObject.AddComponent<SaveSlotButton>();
        slotOne = slot;
        slot.healthSlots = Rect("HealthSlots", slot.transform).gameObject.AddComponent<SaveProfileHealthBar>();
        slot.healthSlots.healthTemplate = Rect("Mask", slot.healthSlots.transform).gameObject.AddComponent<Image>();
        slot.healthSlots.healthTemplate.gameObject.SetActive(false);
        slot.healthSlots.ShowHealth(5, false, "");
        slot.silkBar = Rect("SilkBar", slot.transform).gameObject.AddComponent<SaveProfileSilkBar>();
        UIGoToMainMenu();
    }

    private static void SetEntries(MenuButtonList list, IEnumerable<Selectable> items)
    {
        var entryType = typeof(MenuButtonList).GetNestedType("Entry", System.Reflection.BindingFlags.NonPublic);
        var field = entryType.GetField("selectable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var arr = Array.CreateInstance(entryType, items.Count());
        int i = 0;
        foreach (var s in items) { var e = Activator.CreateInstance(entryType, true); field.SetValue(e, s); arr.SetValue(e, i++); }
        typeof(MenuButtonList).GetField("entries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(list, arr);
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    private static Text Label(Transform parent, string name, string text)
    {
        var t = Rect(name, parent).gameObject.AddComponent<Text>();
        t.gameObject.AddComponent<AutoLocalizeTextUI>();
        t.text = text;
        return t;
    }

    private static MenuButton Button(Transform parent, string name, string text)
    {
        var rt = Rect(name, parent);
        rt.gameObject.AddComponent<EventTrigger>();
        var b = rt.gameObject.AddComponent<MenuButton>();
        Label(rt, "Text", text);
        return b;
    }

    public static void HighlightSelectableNoSound(Selectable s) { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(s.gameObject); }

    public IEnumerator HideMenu(MenuScreen screen, bool disable = true)
    {
        screen.gameObject.SetActive(false);
        yield return null;
    }

    public IEnumerator ShowMenu(MenuScreen screen)
    {
        screen.gameObject.SetActive(true);
        var list = screen.GetComponent<MenuButtonList>();
        if (list) list.SetupActive();
        if (screen.defaultHighlight) HighlightSelectableNoSound(screen.defaultHighlight);
        yield return null;
    }

    public IEnumerator FadeOutCanvasGroup(CanvasGroup group, bool disable = true, bool stopBlocking = false)
    {
        group.alpha = 0f;
        if (disable) group.gameObject.SetActive(false);
        yield return null;
    }

    private IEnumerator FadeOutSprite(SpriteRenderer sprite)
    {
        if (sprite) sprite.color = Color.clear;
        yield return null;
    }

    public IEnumerator GoToMainMenu()
    {
        mainMenuScreen.gameObject.SetActive(true);
        mainMenuScreen.alpha = 1f;
        menuState = MainMenuState.MAIN_MENU;
        if (mainMenuButtons.startButton) HighlightSelectableNoSound(mainMenuButtons.startButton);
        yield return null;
    }

    /// <summary>The game's back input on a menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UIGoBack() => false;

    /// <summary>The menu shown on coming back from a game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UIGoToMainMenu() => StartCoroutine(GoToMainMenu());

    /// <summary>Leaves the title menu for the game.</summary>
    public void ContinueGame()
    {
        mainMenuScreen.gameObject.SetActive(false);
        menuState = MainMenuState.LOGO;
    }
}
