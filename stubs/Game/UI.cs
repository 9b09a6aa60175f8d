// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): the
// components keep their values and fire their events as Unity does, and the layout pass sizes and
// places rects as Unity's layout groups and fitters do. Text is measured from its length and size.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() => calls.ToList().ForEach(c => c());
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) => calls.ToList().ForEach(c => c(arg));
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData e); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData e); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData e); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData e); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData e); }

    public class BaseEventData
    {
        /// <summary>
        /// The eventSystem argument is dropped in this stub, while Unity's BaseEventData keeps it
        /// and exposes it through currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position, delta, scrollDelta;
        public InputButton button;
        public int clickCount;
        /// <summary>
        /// Both cameras are always null in this stub; Unity's return the event camera of the
        /// raycaster that was hit, which is null only for an overlay canvas or when nothing was
        /// hit.
        /// </summary>
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
    }

    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// current is set in Awake and never cleared here, whereas Unity's EventSystem registers
        /// itself in OnEnable and stops being current in OnDisable.
        /// </summary>
        void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject)
            {
                return;
            }
            ExecuteEvents.Execute<IDeselectHandler>(currentSelectedGameObject, new BaseEventData(this), (h, e) => h.OnDeselect(e));
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute<ISelectHandler>(selected, new BaseEventData(this), (h, e) => h.OnSelect(e));
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        static List<T> Handlers<T>(GameObject g) =>
            g && g.activeInHierarchy ? g.Enabled.OfType<T>().ToList() : new List<T>();

        // Every handler on that object gets it.
        public static bool Execute<T>(GameObject target, BaseEventData data, EventFunction<T> f) where T : IEventSystemHandler
        {
            List<T> all = Handlers<T>(target);
            all.ForEach(h => f(h, data));
            return all.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root ? root.transform : null; t != null; t = t.parent)
            {
                if (Handlers<T>(t.gameObject).Count > 0)
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        // The nearest object from root upward that handles it.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, EventFunction<T> f) where T : IEventSystemHandler
        {
            GameObject g = GetEventHandler<T>(root);
            Execute(g, data, f);
            return g;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public interface ILayoutElement
    {
        float Get(int axis, int kind);   // kind: 0 min, 1 preferred, 2 flexible; below 0 is unset
        int layoutPriority { get; }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class Text : Graphic, ILayoutElement
    {
        public string text = "";
        public Font font;
        public int fontSize = 14, resizeTextMinSize, resizeTextMaxSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true, resizeTextForBestFit;

        // Half the font size a character, 1.2 times it a line.
        public float preferredWidth => (text ?? "").Split('\n').Max(l => l.Length) * fontSize * 0.5f;
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.2f;
        public float Get(int axis, int kind) => kind == 1 ? axis == 0 ? preferredWidth : preferredHeight : kind == 0 ? 0f : -1f;
        public int layoutPriority => 0;
    }

    public struct Navigation
    {
        public enum Mode { Automatic, None }
        public Mode mode;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { ColorTint, None }
        public Navigation navigation;
        public Transition transition;
        public Graphic targetGraphic;
        public bool interactable = true;

        public virtual void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && interactable && navigation.mode != Navigation.Mode.None)
            {
                EventSystem.current?.SetSelectedGameObject(gameObject);
            }
        }

        public virtual void OnSelect(BaseEventData e) { }
        public virtual void OnDeselect(BaseEventData e) { }
    }

    public sealed class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    /// <summary>
    /// isOn is a bare field in this stub: clicks don't flip it and no value-changed event exists,
    /// unlike Unity's Toggle, which flips on click and fires onValueChanged.
    /// </summary>
    public sealed class Toggle : Selectable
    {
        public bool isOn;
    }

    public sealed class InputField : Selectable, IUpdateSelectedHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public sealed class OnChangeEvent : UnityEvent<string> { }

        string value = "";
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public OnValidateInput onValidateInput;
        public Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public Color caretColor;
        public int selectionAnchorPosition, selectionFocusPosition;
        public bool isFocused { get; private set; }

        public string text
        {
            get => value;
            set
            {
                bool changed = value != this.value;
                SetTextWithoutNotify(value);
                if (changed)
                {
                    onValueChanged.Invoke(this.value);
                }
            }
        }

        public void SetTextWithoutNotify(string v)
        {
            value = v ?? "";
            selectionAnchorPosition = selectionFocusPosition = Math.Min(selectionFocusPosition, value.Length);
            ForceLabelUpdate();
        }

        public void ForceLabelUpdate()
        {
            if (textComponent)
            {
                textComponent.text = value;
            }
            if (placeholder)
            {
                placeholder.enabled = value.Length == 0;
            }
        }

        // Focus selects the whole text, as Unity's does.
        public void ActivateInputField()
        {
            // Focus here is immediate and checks neither interactable nor the text component,
            // while Unity's InputField defers activation to its next update and skips it when the
            // field is inactive, not interactable or has no text component.
            EventSystem.current?.SetSelectedGameObject(gameObject);
            if (!isFocused)
            {
                isFocused = true;
                selectionAnchorPosition = 0;
                selectionFocusPosition = value.Length;
            }
        }

        public void DeactivateInputField() => isFocused = false;
        /// <summary>
        /// shift is ignored here; Unity's MoveTextEnd with shift true moves only the focus end and
        /// so extends the selection, while this collapses both ends to the end.
        /// </summary>
        public void MoveTextEnd(bool shift) => selectionAnchorPosition = selectionFocusPosition = value.Length;
        public override void OnSelect(BaseEventData e) => ActivateInputField();
        public override void OnDeselect(BaseEventData e) => DeactivateInputField();

        public override void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        // Each typed character goes through onValidateInput, replaces the selection and is announced.
        public void OnUpdateSelected(BaseEventData e)
        {
            // Only characters from Input.inputString are inserted in this stub, with none of the
            // Backspace, Delete, arrow-key or submit handling that Unity's InputField does from
            // keyboard events.
            foreach (char typed in isFocused ? Input.inputString : "")
            {
                int from = Math.Min(selectionAnchorPosition, selectionFocusPosition), to = Math.Max(selectionAnchorPosition, selectionFocusPosition);
                char c = onValidateInput != null ? onValidateInput(value, from, typed) : typed;
                if (c == '\0')
                {
                    continue;
                }
                value = value.Substring(0, from) + c + value.Substring(to);
                selectionAnchorPosition = selectionFocusPosition = from + 1;
                ForceLabelUpdate();
                onValueChanged.Invoke(value);
            }
        }
    }

    public sealed class Dropdown : Selectable
    {
        public sealed class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }

        public sealed class DropdownEvent : UnityEvent<int> { }

        int current;
        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        public int value
        {
            get => current;
            set
            {
                int v = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (v != current)
                {
                    current = v;
                    RefreshShownValue();
                    onValueChanged.Invoke(v);
                }
            }
        }

        public void RefreshShownValue()
        {
            if (captionText && current < options.Count)
            {
                captionText.text = options[current].text;
            }
        }
    }

    /// <summary>
    /// No scroll or drag handlers exist here, so wheel and drag input never move content, and
    /// verticalNormalizedPosition below can only be set; Unity's ScrollRect scrolls on both and
    /// also reads the position back.
    /// </summary>
    public sealed class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public bool horizontal = true;
        public MovementType movementType;
        public float scrollSensitivity = 1f;
        public RectTransform viewport, content;

        // 1 is the top of the content.
        public float verticalNormalizedPosition
        {
            set
            {
                float over = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * over);
            }
        }
    }

    /// <summary>
    /// RectMask2D and GraphicRaycaster do nothing in this stub, while in Unity the first clips its
    /// children to its rect and the second finds the graphics under the pointer for the
    /// EventSystem.
    /// </summary>
    public sealed class RectMask2D : UIBehaviour { }
    public sealed class GraphicRaycaster : UIBehaviour { }

    public sealed class Outline : UIBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
        public bool useGraphicAlpha;
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        /// <summary>
        /// The fields are only stored here; Unity's CanvasScaler applies them to the canvas scale
        /// factor.
        /// </summary>
        public float referencePixelsPerUnit = 100f, scaleFactor = 1f;
    }

    public sealed class LayoutElement : UIBehaviour, ILayoutElement
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public float Get(int axis, int kind) => kind == 0 ? axis == 0 ? minWidth : minHeight : kind == 1 ? axis == 0 ? preferredWidth : preferredHeight : axis == 0 ? flexibleWidth : flexibleHeight;
        public int layoutPriority => 1;
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    // Children are placed from the upper left, as Unity's default alignment does.
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        public RectOffset padding = new RectOffset();
        public int layoutPriority => 0;

        protected List<RectTransform> Children => transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf).ToList();
        protected RectTransform Rt => (RectTransform)transform;
        protected float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        protected float Start(int axis) => axis == 0 ? padding.left : padding.top;

        public abstract float Get(int axis, int kind);
        internal abstract void Arrange(int axis);

        protected static void Place(RectTransform r, int axis, float pos, float size)
        {
            r.anchorMin[axis] = r.anchorMax[axis] = axis == 0 ? 0f : 1f;
            r.sizeDelta[axis] = size;
            r.anchoredPosition[axis] = axis == 0 ? pos + size * r.pivot.x : -pos - size * (1f - r.pivot.y);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;

        protected abstract bool Vertical { get; }

        (float min, float pref, float flex) Sizes(RectTransform child, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float min = control ? LayoutRebuilder.Min(child, axis) : child.sizeDelta[axis];
            float pref = control ? LayoutRebuilder.Preferred(child, axis) : min;
            float flex = control ? LayoutRebuilder.Flexible(child, axis) : 0f;
            return (min, pref, (axis == 0 ? childForceExpandWidth : childForceExpandHeight) ? Mathf.Max(flex, 1f) : flex);
        }

        bool Across(int axis) => Vertical ^ (axis == 1);

        (float min, float pref, float flex) Totals(int axis)
        {
            float min = Pad(axis), pref = Pad(axis), flex = 0f;
            List<RectTransform> children = Children;
            foreach (RectTransform c in children)
            {
                var s = Sizes(c, axis);
                if (Across(axis))
                {
                    min = Mathf.Max(s.min + Pad(axis), min);
                    pref = Mathf.Max(s.pref + Pad(axis), pref);
                    flex = Mathf.Max(s.flex, flex);
                }
                else
                {
                    min += s.min + spacing;
                    pref += s.pref + spacing;
                    flex += s.flex;
                }
            }
            if (!Across(axis) && children.Count > 0)
            {
                min -= spacing;
                pref -= spacing;
            }
            return (min, Mathf.Max(min, pref), flex);
        }

        public override float Get(int axis, int kind)
        {
            var t = Totals(axis);
            return kind == 0 ? t.min : kind == 1 ? t.pref : t.flex;
        }

        internal override void Arrange(int axis)
        {
            float size = Rt.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            if (Across(axis))
            {
                foreach (RectTransform c in Children)
                {
                    var s = Sizes(c, axis);
                    Place(c, axis, Start(axis), control ? Mathf.Clamp(size - Pad(axis), s.min, s.flex > 0f ? size : s.pref) : c.sizeDelta[axis]);
                }
                return;
            }
            var t = Totals(axis);
            float pos = Start(axis), surplus = size - t.pref;
            float perFlex = surplus > 0f && t.flex > 0f ? surplus / t.flex : 0f;
            float lerp = t.min != t.pref ? Mathf.Clamp01((size - t.min) / (t.pref - t.min)) : 0f;
            foreach (RectTransform c in Children)
            {
                var s = Sizes(c, axis);
                float childSize = Mathf.Lerp(s.min, s.pref, lerp) + s.flex * perFlex;
                Place(c, axis, pos, control ? childSize : c.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool Vertical => true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool Vertical => false;
    }

    public sealed class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize = new Vector2(100f, 100f), spacing;
        public Constraint constraint;
        public int constraintCount = 2;

        /// <summary>
        /// constraint is ignored, so every grid gets constraintCount columns, whereas Unity's
        /// Flexible constraint fits as many columns as the width allows.
        /// </summary>
        int Count(int axis) => axis == 0 ? constraintCount : (Children.Count + constraintCount - 1) / constraintCount;

        public override float Get(int axis, int kind) => kind == 2 ? -1f : Pad(axis) + (cellSize[axis] + spacing[axis]) * Count(axis) - spacing[axis];

        internal override void Arrange(int axis)
        {
            List<RectTransform> children = Children;
            for (int i = 0; i < children.Count; i++)
            {
                int at = axis == 0 ? i % constraintCount : i / constraintCount;
                Place(children[i], axis, Start(axis) + (cellSize[axis] + spacing[axis]) * at, cellSize[axis]);
            }
        }
    }

    // Unity's layout pass: all widths first, then all heights, each from the root down.
    public static class LayoutRebuilder
    {
        static float Property(RectTransform r, int axis, int kind)
        {
            float best = 0f;
            int priority = int.MinValue;
            foreach (ILayoutElement e in r.gameObject.Enabled.OfType<ILayoutElement>())
            {
                float v = e.Get(axis, kind);
                if (v >= 0f && (e.layoutPriority > priority || e.layoutPriority == priority && v > best))
                {
                    best = v;
                    priority = e.layoutPriority;
                }
            }
            return best;
        }

        internal static float Min(RectTransform r, int axis) => Property(r, axis, 0);
        internal static float Preferred(RectTransform r, int axis) => Mathf.Max(Min(r, axis), Property(r, axis, 1));
        internal static float Flexible(RectTransform r, int axis) => Property(r, axis, 2);

        internal static void Run(RectTransform root)
        {
            if (root.gameObject.activeInHierarchy)
            {
                Set(root, 0);
                Set(root, 1);
            }
        }

        static void Set(RectTransform r, int axis)
        {
            ContentSizeFitter fit = r.GetComponent<ContentSizeFitter>();
            ContentSizeFitter.FitMode mode = fit ? axis == 0 ? fit.horizontalFit : fit.verticalFit : ContentSizeFitter.FitMode.Unconstrained;
            if (mode != ContentSizeFitter.FitMode.Unconstrained)
            {
                r.SetSize(axis, mode == ContentSizeFitter.FitMode.MinSize ? Min(r, axis) : Preferred(r, axis));
            }
            LayoutGroup group = r.GetComponent<LayoutGroup>();
            if (group && group.enabled)
            {
                group.Arrange(axis);
            }
            foreach (RectTransform child in r.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf))
            {
                Set(child, axis);
            }
        }
    }
}
