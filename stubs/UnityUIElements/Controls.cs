// Stand-in for Unity's UnityEngine.UIElements controls (Unity is not on this machine): values and clicks, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Controls keep their values and react only to ClickEvent callbacks. BaseField sends
    /// ChangeEvents through the element's own event path. ScrollView takes its scroll limits from
    /// the layout sizes of its content and viewport. Settings that only affect display are stored
    /// without effect.
    /// </summary>
    public enum ScrollViewMode
    {
        Vertical,
        Horizontal,
        VerticalAndHorizontal
    }

    public enum ScrollerVisibility
    {
        Auto,
        AlwaysVisible,
        Hidden
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty)
        {
        }

        public Label(string text) => this.text = text;
    }

    // Raises clicked when a ClickEvent reaches it.
    public class Button : TextElement
    {
        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }

        public event Action clicked;
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId) => this.templateId = templateId;

        public string templateId { get; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement element)
            {
                element.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    // Setting value sends a ChangeEvent<T> when it differs and the field is on a panel, as Unity does.
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected BaseField(string label)
        {
            this.label = label;
            focusable = true;
        }

        /// <summary>
        /// label is only a string here; Unity also builds a Label child element to show it.
        /// </summary>
        public string label { get; set; }
        public bool showMixedValue { get; set; }
        protected TValueType rawValue { get; set; }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, value))
                {
                    return;
                }
                TValueType previous = rawValue;
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(previous, rawValue))
                {
                    using ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(previous, rawValue);
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => rawValue = newValue;
    }

    public interface ITextEdition
    {
        bool isReadOnly { get; set; }
        string placeholder { get; set; }
    }

    public interface ITextSelection
    {
        int cursorIndex { get; set; }
        bool selectAllOnFocus { get; set; }
        bool selectAllOnMouseUp { get; set; }

        void SelectRange(int cursorIndex, int selectionIndex);
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition, ITextSelection
    {
        public static readonly string inputUssClassName = "unity-base-text-field__input";

        protected TextInputBaseField(string label) : base(label)
        {
        }

        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        /// <summary>
        /// isPasswordField, maskChar, isDelayed and the placeholder are stored but change nothing
        /// here, because no text is typed or shown. In Unity they mask the display, delay the
        /// change event until Enter or focus loss, and show hint text.
        /// </summary>
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isDelayed { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; private set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public ITextEdition textEdition => this;
        public ITextSelection textSelection => this;
        string ITextEdition.placeholder { get; set; }

        public void SelectAll() => SelectRange(0, Convert.ToString(value, CultureInfo.InvariantCulture)?.Length ?? 0);

        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            this.cursorIndex = cursorIndex;
            selectIndex = selectionIndex;
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null)
        {
        }

        public TextField(string label) : base(label) => rawValue = string.Empty;

        public bool multiline { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public string text => value;

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength)
            {
                newValue = newValue.Substring(0, maxLength);
            }
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class FloatField : TextInputBaseField<float>
    {
        public FloatField() : this(null)
        {
        }

        public FloatField(string label, int maxLength = 1000) : base(label) => this.maxLength = maxLength;
    }

    // A click flips the value.
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label) => RegisterCallback<ClickEvent>(_ => value = !value);

        public string text { get; set; }
    }

    // A click checks it; the caller unchecks the others.
    public class RadioButton : BaseField<bool>
    {
        public RadioButton() : this(null)
        {
        }

        public RadioButton(string label) : base(label) => RegisterCallback<ClickEvent>(_ => value = true);
    }

    // The value is kept between lowValue and highValue.
    public class Slider : BaseField<float>
    {
        private float _lowValue;
        private float _highValue = 10f;

        public Slider() : base(null)
        {
        }

        public float lowValue
        {
            get => _lowValue;
            set
            {
                _lowValue = value;
                this.value = rawValue;
            }
        }

        public float highValue
        {
            get => _highValue;
            set
            {
                _highValue = value;
                this.value = rawValue;
            }
        }

        public override float value
        {
            get => rawValue;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(float newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        private float Clamp(float v) => Math.Clamp(v, Math.Min(_lowValue, _highValue), Math.Max(_lowValue, _highValue));
    }

    public class Scroller : VisualElement
    {
        private readonly Func<float> _highValue;
        private float _value;

        internal Scroller(Func<float> highValue) => _highValue = highValue;

        public event Action<float> valueChanged;

        /// <summary>
        /// The range is fixed here: lowValue is 0 and highValue is computed by the owner, whereas
        /// Unity lets both be set.
        /// </summary>
        public float lowValue => 0f;

        public float highValue => _highValue();

        public float value
        {
            get => _value;
            set
            {
                float clamped = Math.Clamp(value, lowValue, Math.Max(lowValue, highValue));
                if (clamped != _value)
                {
                    _value = clamped;
                    valueChanged?.Invoke(clamped);
                }
            }
        }
    }

    // Children go into contentContainer (inside contentViewport); the scroll range is content size minus viewport size.
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            HierarchyInsert(0, contentViewport);
            contentViewport.HierarchyInsert(0, _content);
            horizontalScroller = new Scroller(() => Math.Max(0f, _content.layout.width - contentViewport.layout.width));
            verticalScroller = new Scroller(() => Math.Max(0f, _content.layout.height - contentViewport.layout.height));
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public ScrollViewMode mode { get; set; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        /// <summary>
        /// These two visibility settings have no effect here; in Unity they show or hide the scroll
        /// bars.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }
    }
}
