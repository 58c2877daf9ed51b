// Stand-in for the host: UnityEngine.UI, EventSystems and Events pieces the plug-in uses, plus
// the game's own menu controls that live in the UnityEngine.UI namespace (not Unity itself).
// Text measures 0.5 em per character; submitting a MenuButton invokes OnSubmitPressed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
    public class UnityEvent<T> : UnityEventBase
    {
        private readonly List<UnityAction<T>> _calls = new();
        public void AddListener(UnityAction<T> a) => _calls.Add(a);
        public void Invoke(T v) { foreach (var c in _calls.ToList()) c(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Camera pressEventCamera;
    }
    public class AxisEventData : BaseEventData { public MoveDirection moveDir; }
    public class EventTrigger : MonoBehaviour { }
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem _current;
        public static EventSystem current { get => _current ? _current : null; set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Unlike Unity, which returns at once when the object is already selected, this stub
        /// deselects and reselects it, so OnSelect handlers fire again.
        /// </summary>
        public void SetSelectedGameObject(GameObject go)
        {
            var old = currentSelectedGameObject ? currentSelectedGameObject.GetComponent<UI.Selectable>() : null;
            currentSelectedGameObject = go;
            if (old) old.OnDeselect(new BaseEventData());
            var now = go ? go.GetComponent<UI.Selectable>() : null;
            if (now) now.OnSelect(new BaseEventData());
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Unity's CrossFadeAlpha tweens the canvas renderer's alpha over the duration and leaves
        /// color untouched; this stub sets the alpha of color at once and ignores duration and
        /// ignoreTimeScale.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }

    public class Material : Object { }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Type type;
        public float fillAmount = 1f;
    }

    public struct TextGenerationSettings { public Font font; public int fontSize; }

    public class TextGenerator
    {
        public float GetPreferredWidth(string s, TextGenerationSettings settings) => (s ?? "").Length * settings.fontSize * 0.5f;
        /// <summary>
        /// The string is ignored here, so every text measures one line tall; Unity measures the
        /// lines the text actually takes.
        /// </summary>
        public float GetPreferredHeight(string s, TextGenerationSettings settings) => settings.fontSize * 1.2f;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize, resizeTextMaxSize;
        public float lineSpacing = 1f;
        public bool supportRichText = true;
        /// <summary>
        /// Fixed at 1 in this stub; in Unity it follows the canvas scale factor.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGeneratorForLayout { get; } = new();
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new() { font = font, fontSize = fontSize };
        public float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(text, GetGenerationSettings(Vector2.zero));
        public float preferredHeight => fontSize * 1.2f;
    }

    public class BaseMeshEffect : MonoBehaviour { }
    public class Shadow : BaseMeshEffect { public Color effectColor; public Vector2 effectDistance = new(1, -1); }
    public class Outline : Shadow { }
    public class Mask : MonoBehaviour { public bool showMaskGraphic = true; }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour { public float spacing; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class LayoutElement : MonoBehaviour { public float preferredWidth, preferredHeight; public bool ignoreLayout; }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
        public bool interactable = true;
        public Graphic targetGraphic;
        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnSelect(BaseEventData e) { }
        public virtual void OnDeselect(BaseEventData e) { }
        /// <summary>
        /// These four return the stored neighbour whatever the mode; Unity uses it only in Explicit
        /// mode and otherwise searches by position or gives null.
        /// </summary>
        public Selectable FindSelectableOnDown() => navigation.selectOnDown;
        public Selectable FindSelectableOnUp() => navigation.selectOnUp;
        public Selectable FindSelectableOnLeft() => navigation.selectOnLeft;
        public Selectable FindSelectableOnRight() => navigation.selectOnRight;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new();
    }

    // ---- the game's own menu controls (they live in UnityEngine.UI in the game) ----

    public class MenuSelectable : Selectable
    {
        public GlobalEnums.CancelAction cancelAction;
        public Animator leftCursor, rightCursor;
        public event Action<MenuSelectable> OnSelected;
        public override void OnSelect(BaseEventData e) => OnSelected?.Invoke(this);
    }

    public class MenuButton : MenuSelectable
    {
        public Events.UnityEvent OnSubmitPressed = new();
        public enum MenuButtonType { Proceed, Activate }
        public MenuButtonType buttonType;
        /// <summary>What the game's submit input does on a selected button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSubmit(BaseEventData e) { if (interactable) OnSubmitPressed?.Invoke(); }
    }

    public class MenuOptionHorizontal : MenuSelectable
    {
        public enum ApplyOnType { Scroll, Submit }
        public string[] optionList = Array.Empty<string>();
        public int selectedOptionIndex;
        public Text optionText;
        public MenuSetting menuSetting;
        public MenuButton applyButton;
        public ApplyOnType applySettingOn;
        public bool localizeText = true;

        /// <summary>Steps the option one to the left or right, wrapping, as the game's arrows do.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveOption(MoveDirection dir)
        {
            int n = optionList.Length;
            if (n == 0) return;
            selectedOptionIndex = dir == MoveDirection.Right ? (selectedOptionIndex + 1) % n : (selectedOptionIndex + n - 1) % n;
            UpdateText();
        }

        public void OnMove(AxisEventData e) { if (e.moveDir is MoveDirection.Left or MoveDirection.Right) MoveOption(e.moveDir); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerClick(PointerEventData eventData) => MoveOption(MoveDirection.Right);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UpdateText()
        {
            if (optionText && selectedOptionIndex >= 0 && selectedOptionIndex < optionList.Length) optionText.text = optionList[selectedOptionIndex];
        }

        public void RefreshMenuControls() => UpdateText();
    }
}
