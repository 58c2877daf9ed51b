/*
 * The run's full-screen overlay, on its own canvas above the game: a black cover for room changes,
 * the boss title with its icon and stage counter, the victory title, and short flashed notes. The
 * fades run as coroutines on the plugin in unscaled time; Destroy takes the whole canvas away.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BossRush.Run
{
    internal static class BossBanner
    {
        /// <summary>Seconds a fade takes at speed 1.</summary>
        private const float FadeSeconds = 0.6f;
        /// <summary>Seconds the boss title stays up before it fades away.</summary>
        private const float TitleSeconds = 3f;
        private const float VictorySeconds = 3f;

        private static GameObject _root;
        private static Image _black, _icon;
        private static Text _title, _counter, _flash;
        private static Coroutine _fade, _titleRoutine, _flashRoutine;

        /// <summary>Covers the screen at once, with no fade.</summary>
        public static void BlackNow()
        {
            Ensure();
            Stop(ref _fade);
            SetAlpha(_black, 1f);
        }

        /// <summary>Shows the boss's title, its icon and "n / total"; it fades away by itself.</summary>
        public static void Show(string title, int n, int total, Sprite icon, float speed = 1f)
        {
            Ensure();
            _title.text = title;
            _counter.text = total > 1 ? Loc.T("banner.counter", ("n", n), ("total", total)) : "";
            _icon.sprite = icon;
            _icon.enabled = icon;
            if (icon) _icon.rectTransform.sizeDelta = BossRush.Menu.UiArt.Fit(icon, new Vector2(120, 120));
            Stop(ref _titleRoutine);
            _titleRoutine = Start(TitleRoutine(TitleSeconds / speed, speed));
        }

        /// <summary>Fades the cover in; the caller waits on it.</summary>
        public static IEnumerator FadeToBlack(float speed = 1f)
        {
            Ensure();
            Stop(ref _fade);
            yield return Fade(_black, 1f, speed);
        }

        /// <summary>Fades the cover away, in the background.</summary>
        public static void FadeFromBlack()
        {
            if (!_root) return;
            Stop(ref _fade);
            _fade = Start(Fade(_black, 0f, 1f));
        }

        public static void HideTitle()
        {
            if (!_root) return;
            Stop(ref _titleRoutine);
            SetTitleAlpha(0f);
        }

        /// <summary>Black screen and the victory title; a full run also shows its time. Waits until it has been read.</summary>
        public static IEnumerator Victory(string title = null, bool fullRun = true)
        {
            yield return FadeToBlack();
            Stop(ref _titleRoutine);
            _title.text = title ?? Loc.T("banner.victory");
            var save = BossRushRun.Save;
            _counter.text = fullRun && save != null ? Loc.T("banner.victory_time", ("time", RunStats.FormatTime(save.fightTime))) : "";
            _icon.enabled = false;
            SetTitleAlpha(1f);
            yield return new WaitForSecondsRealtime(VictorySeconds);
            HideTitle();
        }

        /// <summary>A one-line note in the middle of the screen for two seconds.</summary>
        public static void Flash(string text)
        {
            Ensure();
            _flash.text = text;
            SetAlpha(_flash, 1f);
            Stop(ref _flashRoutine);
            _flashRoutine = Start(FlashRoutine());
        }

        public static void Destroy()
        {
            if (_root) Object.Destroy(_root);
            _root = null;
            _fade = _titleRoutine = _flashRoutine = null;
        }

        private static IEnumerator TitleRoutine(float hold, float speed)
        {
            SetTitleAlpha(1f);
            yield return new WaitForSecondsRealtime(hold);
            for (float a = 1f; a > 0f; a -= Time.unscaledDeltaTime * speed / FadeSeconds)
            {
                SetTitleAlpha(a);
                yield return null;
            }
            SetTitleAlpha(0f);
        }

        private static IEnumerator FlashRoutine()
        {
            yield return new WaitForSecondsRealtime(2f);
            SetAlpha(_flash, 0f);
        }

        private static IEnumerator Fade(Graphic g, float to, float speed)
        {
            float from = g.color.a;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime * speed / FadeSeconds)
            {
                SetAlpha(g, Mathf.Lerp(from, to, t));
                yield return null;
            }
            SetAlpha(g, to);
        }

        private static void SetTitleAlpha(float a)
        {
            SetAlpha(_title, a);
            SetAlpha(_counter, a);
            SetAlpha(_icon, a);
        }

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color;
            c.a = a;
            g.color = c;
            // A fully clear piece is switched off, so nothing invisible stays on screen.
            g.gameObject.SetActive(a > 0f);
        }

        private static Coroutine Start(IEnumerator routine) => Plugin.Instance ? Plugin.Instance.StartCoroutine(routine) : null;

        private static void Stop(ref Coroutine routine)
        {
            if (routine != null && Plugin.Instance) Plugin.Instance.StopCoroutine(routine);
            routine = null;
        }

        /// <summary>Builds the canvas once; it outlives scene loads.</summary>
        private static void Ensure()
        {
            if (_root) return;
            _root = new GameObject("BossRushBanner", typeof(Canvas), typeof(CanvasScaler));
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 530;
            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 1;
            var template = UIManager.instance ? UIManager.instance.UICanvas.GetComponentInChildren<Text>(true) : null;
            Font font = template ? template.font : null;

            _black = Piece<Image>("Black", new Vector2(4000, 3000), Vector2.zero);
            _black.color = new Color(0, 0, 0, 0);
            _black.gameObject.SetActive(false);
            _icon = Piece<Image>("Icon", new Vector2(120, 120), new Vector2(0, 150));
            _icon.preserveAspect = true;
            _title = Line("Title", font, 64, new Vector2(0, 40));
            _counter = Line("Counter", font, 32, new Vector2(0, -40));
            _flash = Line("Flash", font, 40, new Vector2(0, -300));
            SetTitleAlpha(0f);
            SetAlpha(_flash, 0f);
        }

        private static T Piece<T>(string name, Vector2 size, Vector2 pos) where T : Graphic
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_root.transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = size; rt.anchoredPosition = pos;
            var g = go.GetComponent<T>();
            g.raycastTarget = false;
            return g;
        }

        private static Text Line(string name, Font font, int size, Vector2 pos)
        {
            var text = Piece<Text>(name, new Vector2(1600, size + 20), pos);
            if (font) text.font = font;
            text.fontSize = size; text.alignment = TextAnchor.MiddleCenter; text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.color = Color.white;
            return text;
        }
    }
}
