/*
 * Draws Boss Rush timing on two overlay canvases. A top-right canvas holds total run time, a stage
 * line with boss icon, and a warning line. A bottom-centre canvas shows the skip hint while a
 * fight is paused. Tick drives both and creates the objects lazily. They are marked
 * DontDestroyOnLoad, so Destroy has to tear them down. The warning line shows the HP watcher's
 * warning, or, when that is empty, a note from ShowNote until it expires.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Run;

// On-screen run/stage timers on their own overlay canvas
internal static class TimerHud
{
  /// <summary>
  /// Unity treats destroyed objects as false, so checks like `if (_root)` rebuild the UI after
  /// destruction.
  /// </summary>
  static GameObject _root, _pauseRoot;
  static Text _pauseHint;
  static Text _total, _boss, _glitch;
  static Image _icon;
  /// <summary>
  /// Boss id the current icon was loaded for; the sprite is reloaded only when the stage changes.
  /// </summary>
  static string _iconFor;
  static string _note = "";
  /// <summary>
  /// Compared against unscaled time, so the note expires on wall time even while paused or slowed.
  /// </summary>
  static float _noteUntil;

  public static void Tick()
  {
    PauseHintTick();
    var save = BossRushRun.Save;
    // Not running once bossIndex reaches the stage count, i.e. past the last stage.
    var running = BossRushRun.Active && save != null && save.bossIndex < save.stages.Count;
    var shown = running && save.showTimer;
    var warning = running && !FightControl.PostDefeat ? HpWatch.Warning : "";  // early fight end is not a glitch
    if (warning.Length == 0 && running && Time.unscaledTime < _noteUntil) warning = _note;  // warping HP note shares the glitch-line slot
    // Hides the canvas but keeps its objects for reuse.
    if (!shown && warning.Length == 0)
    {
      if (_root && _root.activeSelf) _root.SetActive(false);
      return;
    }
    Ensure();
    if (!_root.activeSelf) _root.SetActive(true);
    SetActive(_total, shown); SetActive(_boss, shown); SetActive(_icon, shown); SetActive(_glitch, warning.Length > 0);
    if (warning.Length > 0)
    {
      _glitch.text = warning;
      // The warning sits below the stage line. With the timer shown and a two-row stage line, y =
      // -62 - 60 - 4 = -126. With the timer hidden it takes the total line's slot at -20.
      var rows = shown ? _boss.text.Split('\n').Length : 0;
      _glitch.rectTransform.anchoredPosition = new Vector2(-28, shown ? -62 - 30 * rows - 4 : -20);
    }
    if (!shown) return;
    _total.text = Format(save.fightTime);
    var current = RunStats.Current;
    var def = BossRushRun.Current;
    // Only multi-stage runs get a counter: index 2 of 5 gives " (3/5)".
    var counter = save.stages.Count > 1 ? $" ({save.bossIndex + 1}/{save.stages.Count})" : "";
    var diff = save.difficulty != null && !save.difficulty.Normal() ? "\n" + save.difficulty.Describe() : "";
    _boss.text = BossCatalog.DisplayName(def) + counter + " " + ModeLabel(save) + "  " + Format(current != null ? current.time : 0) + diff
      + (DebugOptions.Flying ? "\n" + Loc.T("hud.flight") : "");
    if (_iconFor != def?.id)
    {
      _iconFor = def?.id;
      var art = BossCatalog.Icon(def);
      _icon.sprite = art; _icon.enabled = art != null;
      // Scaled to fit a 34×34 box.
      if (art) _icon.rectTransform.sizeDelta = BossRush.Menu.UiArt.Fit(art, new Vector2(34, 34));
    }
    var firstLine = _boss.text.Split('\n')[0];
    // Width of the name row only, in canvas units. The UI text generator's pixel width is divided
    // by pixelsPerUnit.
    var textWidth = _boss.cachedTextGeneratorForLayout.GetPreferredWidth(firstLine, _boss.GetGenerationSettings(UnityEngine.Vector2.zero)) / _boss.pixelsPerUnit;
    // Text is right-aligned at x = -28, so with a 200-unit name the icon sits at -28 - 200 - 26 =
    // -254.
    _icon.rectTransform.anchoredPosition = new Vector2(-28 - textWidth - 26, -77);  // just left of the name, vertically centred on its row
  }

  static string Format(float seconds) => RunStats.FormatTime(seconds);
  public static void ShowNote(string text, float seconds = 3f) { _note = text ?? ""; _noteUntil = Time.unscaledTime + seconds; }
  /// <summary>
  /// Toggles only when the state differs; null or destroyed components are ignored.
  /// </summary>
  static void SetActive(Component c, bool on) { if (c && c.gameObject.activeSelf != on) c.gameObject.SetActive(on); }

  static string _modeFor, _modeLabel;  // cached per run, mode and language
  static string ModeLabel(RunSave save)
  {
    // Start time, mode and language are joined into one key; a change to any of them rebuilds the
    // label.
    var key = save.startedUtc + save.mode.ToString() + Loc.Language;
    if (_modeFor == key) return _modeLabel;
    _modeFor = key;
    if (save.mode == RushMode.Custom) return _modeLabel = Loc.T("hud.mode.custom");
    if (save.mode == RushMode.Single) return _modeLabel = Loc.T("hud.mode.single");
    // Custom and Single get fixed labels. Other modes say "all" if any stage id maps to a
    // non-mandatory boss, otherwise "mandatory", with the mode name filled in; unknown ids are
    // ignored.
    return _modeLabel = Loc.T(save.stages.Any(id => { var d = BossCatalog.Get(id); return d != null && !d.mandatory; }) ? "hud.mode.all" : "hud.mode.mandatory", ("mode", RunPlan.ModeName(save.mode)));
  }

  public static void Destroy()
  {
    if (_root) Object.Destroy(_root);
    if (_pauseRoot) Object.Destroy(_pauseRoot);  // lives past scene loads (DontDestroyOnLoad) - must not haunt an ended run
    _pauseRoot = null;
    // Clearing the icon id makes a later HUD reload the sprite.
    _root = null; _iconFor = null;
  }

  public static string SkipHint => Loc.T("hud.skip_hint");

  // The pause hint must be readable in the pause menu (full opacity, above it)
  static void PauseHintTick()
  {
    var gm = GameManager.SilentInstance;
    // Shown only while the game is paused in an unfinished run, and not after the boss is
    // defeated.
    var pausedFight = BossRushRun.Active && BossRushRun.Save != null && !BossRushRun.Finished && !FightControl.PostDefeat && gm && gm.isPaused;
    if (!pausedFight) { if (_pauseRoot && _pauseRoot.activeSelf) _pauseRoot.SetActive(false); return; }
    if (!_pauseRoot)
    {
      _pauseRoot = new GameObject("BossRushPauseHint", typeof(Canvas), typeof(CanvasScaler));
      Object.DontDestroyOnLoad(_pauseRoot);
      // 520 draws above the timer canvas at 510.
      var canvas = _pauseRoot.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 520;
      // Matching fully on height at a 1080 reference scales the layout with screen height.
      var scaler = _pauseRoot.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 1;
      var uiCanvas = UIManager.instance;
      var template = uiCanvas ? uiCanvas.UICanvas.GetComponentInChildren<Text>(true) : null;
      var go = new GameObject("Hint", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Outline));
      var rt = (RectTransform)go.transform;
      rt.SetParent(_pauseRoot.transform, false);
      rt.pivot = new Vector2(.5f, 0f); rt.anchorMax = rt.anchorMin = new Vector2(.5f, 0f); rt.anchoredPosition = new Vector2(0, 48);
      rt.sizeDelta = new Vector2(1400, 50);
      _pauseHint = go.GetComponent<Text>();
      if (template) _pauseHint.font = template.font;  // reference text uses the game's font
      _pauseHint.fontSize = 32;
      _pauseHint.alignment = TextAnchor.MiddleCenter; _pauseHint.horizontalOverflow = HorizontalWrapMode.Overflow;
      _pauseHint.color = new Color(1f, 0.82f, 0.32f, 0.95f); _pauseHint.raycastTarget = false;  // gold, readable over the pause menu
      // The text is set once, when the object is built.
      _pauseHint.text = SkipHint;
      go.GetComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);
    }
    if (!_pauseRoot.activeSelf) _pauseRoot.SetActive(true);
  }

  static void Ensure()
  {
    // Builds the timer canvas only when none exists.
    if (_root) return;
    _root = new GameObject("BossRushTimer", typeof(Canvas), typeof(CanvasScaler));
    Object.DontDestroyOnLoad(_root);  // outlive scene loads
    var canvas = _root.GetComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 510;
    var scaler = _root.GetComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 1;
    var uiCanvas = UIManager.instance;
    var template = uiCanvas ? uiCanvas.UICanvas.GetComponentInChildren<Text>(true) : null;
    Font font = template ? template.font : null;
    _total = Line("Total", font, 34, new Vector2(-28, -20), new Color(1, 1, 1, .85f));
    _boss = Line("Boss", font, 24, new Vector2(-28, -62), new Color(1, 1, 1, .6f));
    // Hidden until Tick has a warning to show.
    _glitch = Line("Glitch", font, 24, new Vector2(-28, -96), new Color(1f, 0.82f, 0.32f, 0.95f)); _glitch.gameObject.SetActive(false);
    var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
    var iconRt = (RectTransform)iconGo.transform;
    iconRt.SetParent(_root.transform, false);
    iconRt.anchorMax = iconRt.anchorMin = new Vector2(1, 1); iconRt.pivot = new Vector2(.5f, .5f);
    // Stays disabled until Tick assigns a sprite.
    _icon = iconGo.GetComponent<Image>(); _icon.preserveAspect = true; _icon.raycastTarget = false; _icon.enabled = false;
  }

  /// <summary>
  /// Each line is anchored top-right with right-aligned text, so it grows leftwards. Horizontal
  /// overflow keeps long names on one line. Height is the font size plus 10.
  /// </summary>
  static Text Line(string name, Font font, int size, Vector2 pos, Color color)
  {
    var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Outline));
    var rt = (RectTransform)go.transform;
    rt.SetParent(_root.transform, false);
    rt.pivot = new Vector2(1, 1); rt.anchorMax = rt.anchorMin = new Vector2(1, 1); rt.anchoredPosition = pos;
    rt.sizeDelta = new Vector2(600, size + 10);
    var text = go.GetComponent<Text>();
    if (font) text.font = font;
    text.fontSize = size; text.alignment = TextAnchor.UpperRight; text.horizontalOverflow = HorizontalWrapMode.Overflow;
    text.raycastTarget = false; text.color = color;
    var shadow = go.GetComponent<Outline>(); shadow.effectColor = new Color(0, 0, 0, .6f); shadow.effectDistance = new Vector2(1.5f, -1.5f);
    return text;
  }
}
