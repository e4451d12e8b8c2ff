// Stand-in for Unity's UnityEngine.UIElements inline style and style values (Unity is not on this machine): values are kept as set, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined,
        Null,
        Auto,
        None,
        Initial
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Justify
    {
        FlexStart,
        Center,
        FlexEnd,
        SpaceBetween,
        SpaceAround,
        SpaceEvenly
    }

    public enum LengthUnit
    {
        Pixel,
        Percent
    }

    public enum AngleUnit
    {
        Degree,
        Gradian,
        Radian,
        Turn
    }

    /// <summary>
    /// Declares only a few of Unity's IStyle properties; the real interface has many more, such as
    /// margins, borders and fonts.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleRotate rotate { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement _owner;
        private StyleEnum<DisplayStyle> _display = StyleKeyword.Null;
        private StyleLength _left = StyleKeyword.Null;
        private StyleLength _top = StyleKeyword.Null;
        private StyleLength _width = StyleKeyword.Null;
        private StyleLength _height = StyleKeyword.Null;

        public InlineStyle(VisualElement owner) => _owner = owner;

        public StyleEnum<DisplayStyle> display { get => _display; set => Layout(ref _display, value); }
        public StyleLength left { get => _left; set => Layout(ref _left, value); }
        public StyleLength top { get => _top; set => Layout(ref _top, value); }
        public StyleLength width { get => _width; set => Layout(ref _width, value); }
        public StyleLength height { get => _height; set => Layout(ref _height, value); }
        /// <summary>
        /// From here down the setters only store the value. Unlike the five setters above, and
        /// unlike Unity, where any inline style change dirties the element, these never call
        /// LayoutChanged or queue a geometry event, so setting right, paddingLeft or flexGrow moves
        /// nothing in this stub's layout.
        /// </summary>
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;

        // A change of position or size is reported by a GeometryChangedEvent on the next frame.
        private void Layout<T>(ref T field, T value)
        {
            field = value;
            VisualElement.LayoutChanged();
            if (_owner.panel != null)
            {
                UiLoop.QueueGeometry(_owner);
            }
        }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;

        public ResolvedStyle(VisualElement owner) => _owner = owner;

        public DisplayStyle display => StyleSheet.Display(_owner);
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static implicit operator Length(float value) => new Length(value);
    }

    public struct Angle
    {
        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public AngleUnit unit { get; set; }
    }

    public struct Rotate
    {
        public Rotate(Angle angle) => this.angle = angle;

        public Angle angle { get; set; }
    }

    public struct Background
    {
        public Texture2D texture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    // The style value types: a value, or a keyword (Undefined means "value is set").
    public struct StyleLength
    {
        public StyleLength(float v) : this(new Length(v))
        {
        }

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        /// <summary>
        /// Unity's StyleLength also defines == and Equals over value and keyword. This stub defines
        /// no == for it, nor for StyleFloat, StyleColor, StyleBackground or StyleRotate; only
        /// StyleEnum has one here.
        /// </summary>
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
    }

    public struct StyleColor
    {
        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);

        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);

        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v))
        {
        }

        public StyleBackground(Background v)
        {
            value = v;
            keyword = v.texture == null ? StyleKeyword.Null : StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleRotate(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
    }
}
