// Stand-in for Unity's UI Toolkit styles, not the real engine; it holds only the style values this
// project sets. They are kept as set; the plain layout of the stand-in reads sizes, offsets,
// margins, paddings, flex grow, direction and display from them.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only part of Unity's IStyle is declared here; the real interface also has members such as
    /// minWidth, maxHeight and opacity, which code compiled against this stub cannot set.
    /// </summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleFont unityFont { get; set; }
    }

    /// <summary>
    /// Every property is a plain stored value with no side effect. In Unity, setting an inline
    /// style also marks the element for a new style and layout pass, which this stub leaves out.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleList<StylePropertyName> transitionProperty { get; set; }
        public StyleList<TimeValue> transitionDuration { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleFont unityFont { get; set; }
    }
}
