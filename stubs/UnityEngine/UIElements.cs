// Stand-in for Unity's UI Toolkit, not the real engine; it holds only what this project calls: a
// plain element tree (VisualElement, Label, Button, TextField, Image), style values, callbacks,
// pointer capture, and events that the host delivers (pointer, wheel, key, focus, geometry,
// detach). A plain layout pass (Panel.Layout) gives each element a rectangle from its style:
// fixed or percent sizes, column or row flow, flex grow, absolute offsets. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.TextCore.Text;

namespace UnityEngine.TextCore.Text
{
    public sealed class FontAsset : Object
    {
        public List<FontAsset> fallbackFontAssetTable;
        public static FontAsset CreateFontAsset(Font font) => font == null ? null : new FontAsset { name = font.name };
    }
}

namespace UnityEngine
{
    public sealed class Font : Object
    {
        /// <summary>
        /// Gives a font that holds only the first name and ignores the size; Unity loads the named
        /// OS fonts at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font { name = names.Length > 0 ? names[0] : "" };
    }

    public static class Resources
    {
        /// <summary>
        /// Always an empty array here, whereas Unity returns every loaded object of the type,
        /// assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new T[0];
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Only "#RRGGBB" and "#RRGGBBAA" parse here; Unity also accepts the short "#RGB" and
        /// "#RGBA" forms and colour names such as "red".
        /// </summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            if (s == null || !s.StartsWith("#") || (s.Length != 7 && s.Length != 9)) return false;
            uint v;
            if (!uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
            if (s.Length == 7) v = (v << 8) | 0xFF;
            c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
        public static string ToHtmlStringRGB(Color c) => ((int)Mathf.Round(Mathf.Clamp01(c.r) * 255)).ToString("X2") + ((int)Mathf.Round(Mathf.Clamp01(c.g) * 255)).ToString("X2") + ((int)Mathf.Round(Mathf.Clamp01(c.b) * 255)).ToString("X2");
    }
}

namespace UnityEngine.UIElements
{
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Overflow { Visible, Hidden }
    public enum DisplayStyle { Flex, None }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum TimeUnit { Second, Millisecond }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float v, LengthUnit u = LengthUnit.Pixel) { value = v; unit = u; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
        public static implicit operator Length(float v) => new Length(v);
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public bool IsSet => keyword == StyleKeyword.Undefined && (value.value != 0f || Explicit);
        internal bool Explicit;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v, Explicit = true };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v, Explicit = true };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
        internal float? Resolve(float parent) => !Explicit || keyword != StyleKeyword.Undefined ? (float?)null : value.unit == LengthUnit.Percent ? parent * value.value / 100f : value.value;
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor { keyword = k };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
    }

    public struct StyleList<T>
    {
        public List<T> value;
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T> { value = v };
    }

    public struct StylePropertyName { public readonly string Name; public StylePropertyName(string n) { Name = n; } }
    public struct TimeValue { public float value; public TimeUnit unit; public TimeValue(float v, TimeUnit u) { value = v; unit = u; } }
    public struct FontDefinition { public FontAsset fontAsset; public static FontDefinition FromSDFFont(FontAsset a) => new FontDefinition { fontAsset = a }; }
    public struct StyleFontDefinition { public FontDefinition value; public static implicit operator StyleFontDefinition(FontDefinition d) => new StyleFontDefinition { value = d }; }
    public struct StyleFont { public Font value; public static implicit operator StyleFont(Font f) => new StyleFont { value = f }; }

    public interface IResolvedStyle { float width { get; } float height { get; } float left { get; } float top { get; } }

    // ------------------------------------------------------------------ events

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
        internal bool Stopped;
        internal virtual bool Bubbles => true;
        public void StopPropagation() => Stopped = true;
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }
    public delegate void EventCallback<in T>(T evt);

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { internal override bool Bubbles => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { internal override bool Bubbles => false; }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { internal override bool Bubbles => false; }
    public sealed class WheelEvent : EventBase<WheelEvent> { public Vector3 delta { get; set; } public Vector3 mousePosition { get; set; } }
    public sealed class KeyDownEvent : EventBase<KeyDownEvent> { public KeyCode keyCode { get; set; } public char character { get; set; } }
    public sealed class FocusInEvent : EventBase<FocusInEvent> { internal override bool Bubbles => false; }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { internal override bool Bubbles => false; }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { public Rect oldRect { get; set; } public Rect newRect { get; set; } internal override bool Bubbles => false; }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { internal override bool Bubbles => false; }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent> { internal override bool Bubbles => false; }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>> { public T previousValue { get; set; } public T newValue { get; set; } }

    public static class PointerCaptureHelper
    {
        /// <summary>
        /// Capture replaces any earlier capturer silently, and release sends nothing either; Unity
        /// sends PointerCaptureOutEvent to the element that loses capture.
        /// </summary>
        public static void CapturePointer(this VisualElement e, int pointerId) { if (e.Panel != null) e.Panel.Captured[pointerId] = e; }
        public static bool HasPointerCapture(this VisualElement e, int pointerId) { VisualElement c; return e.Panel != null && e.Panel.Captured.TryGetValue(pointerId, out c) && c == e; }
        public static void ReleasePointer(this VisualElement e, int pointerId) { if (e.HasPointerCapture(pointerId)) e.Panel.Captured.Remove(pointerId); }
    }

    // ------------------------------------------------------------------ elements

    public class VisualElement : IResolvedStyle
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<(Type, Delegate, TrickleDown)> _callbacks = new List<(Type, Delegate, TrickleDown)>();
        internal Panel Panel;
        public Panel panel => Panel;
        public string name { get; set; } = "";
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this;
        public VisualElement parent { get; private set; }
        public IEnumerable<VisualElement> Children() => _children.ToArray();
        public int childCount => _children.Count;
        public VisualElement this[int i] => _children[i];
        public Rect layout { get; internal set; } = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
        /// <summary>
        /// Padding and borders are ignored here; in Unity the content rect is the layout rect less
        /// padding and borders.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);
        public Rect worldBound { get { Rect l = layout; for (VisualElement p = parent; p != null; p = p.parent) { l.x += p.layout.x; l.y += p.layout.y; } return l; } }
        float IResolvedStyle.width => layout.width;
        float IResolvedStyle.height => layout.height;
        float IResolvedStyle.left => layout.x;
        float IResolvedStyle.top => layout.y;
        /// <summary>
        /// Reads display here; in Unity visible maps to the visibility style, and display None is a
        /// separate setting.
        /// </summary>
        public bool visible => style.display.value != DisplayStyle.None;

        public void Add(VisualElement child)
        {
            if (child == null) return;
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
            if (Panel != null) child.Attach(Panel);
        }
        public void Remove(VisualElement child) { if (child != null && child.parent == this) child.RemoveFromHierarchy(); }
        public void Clear() { foreach (VisualElement c in _children.ToArray()) c.RemoveFromHierarchy(); }
        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
            if (Panel != null) Detach();
        }
        private void Attach(Panel p) { Panel = p; Send(new AttachToPanelEvent()); foreach (VisualElement c in _children) c.Attach(p); }
        private void Detach()
        {
            foreach (VisualElement c in _children) c.Detach();
            foreach (int id in Panel.Captured.Where(kv => kv.Value == this).Select(kv => kv.Key).ToList()) Panel.Captured.Remove(id);
            Send(new DetachFromPanelEvent());
            Panel = null;
        }

        /// <summary>
        /// Any className other than null matches nothing here, while Unity matches elements that
        /// carry that USS class.
        /// </summary>
        public VisualElement Q(string name = null, string className = null) => Descendants().FirstOrDefault(e => (name == null || e.name == name) && className == null);
        public T Q<T>(string name = null) where T : VisualElement => Descendants().OfType<T>().FirstOrDefault(e => name == null || e.name == name);
        public IEnumerable<VisualElement> Descendants() { foreach (VisualElement c in _children) { yield return c; foreach (VisualElement d in c.Descendants()) yield return d; } }

        /// <summary>
        /// Registering the same callback twice adds it twice, so it fires twice; Unity keeps one
        /// registration per callback and phase.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> cb, TrickleDown td = TrickleDown.NoTrickleDown) where T : EventBase<T>, new() => _callbacks.Add((typeof(T), cb, td));

        /// <summary>Delivers an event: trickle-down callbacks from the root to the target, then the target's and its parents' own.</summary>
        public void SendEvent(EventBase e)
        {
            e.target = this;
            var path = new List<VisualElement>();
            for (VisualElement p = this; p != null; p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.Stopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            for (int i = 0; i < (e.Bubbles ? path.Count : 1) && !e.Stopped; i++) path[i].Invoke(e, TrickleDown.NoTrickleDown);
            Default(e);
        }
        internal void Send(EventBase e) { e.target = this; Invoke(e, TrickleDown.NoTrickleDown); }
        private void Invoke(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            foreach (var c in _callbacks.Where(c => c.Item1 == e.GetType() && c.Item3 == phase).ToArray())
            {
                c.Item2.DynamicInvoke(e);
                // Returning here also skips this element's later callbacks after StopPropagation;
                // in Unity only StopImmediatePropagation does that.
                if (e.Stopped) return;
            }
        }
        internal virtual void Default(EventBase e) { }

        /// <summary>
        /// Does nothing here; Unity schedules the element for repainting.
        /// </summary>
        public void MarkDirtyRepaint() { }
        public void Blur() { if (Panel != null && Panel.Focused == this) Panel.SetFocus(null); }

        /// <summary>The element's own text for a listing (labels, buttons, fields).</summary>
        internal virtual string Text => null;
        internal virtual float TextWidth => 0f;
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
        internal override string Text => text;
        /// <summary>
        /// A fixed 11 pixels per character, so "Save" is 44 wide, where Unity measures the font's
        /// glyphs.
        /// </summary>
        internal override float TextWidth => (text ?? "").Length * 11f;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text ?? ""; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        /// <summary>
        /// A lone PointerUpEvent with button 0 aimed at the button fires clicked; Unity's Button
        /// needs a press on it first and the release over it.
        /// </summary>
        internal override void Default(EventBase e) { if (e is PointerUpEvent up && up.button == 0 && e.target == this) clicked?.Invoke(); }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public class TextField : VisualElement
    {
        public static readonly string inputUssClassName = "unity-text-field__input";
        private string _value = "";
        private readonly List<EventCallback<ChangeEvent<string>>> _changed = new List<EventCallback<ChangeEvent<string>>>();
        public int maxLength { get; set; } = -1;
        public string value
        {
            get { return _value; }
            set
            {
                string was = _value;
                SetValueWithoutNotify(value);
                if (was == _value) return;
                var e = new ChangeEvent<string> { previousValue = was, newValue = _value, target = this };
                // The callbacks run directly, so a RegisterCallback for ChangeEvent on this field
                // or a parent never hears it; Unity sends the event through the tree.
                foreach (var cb in _changed.ToArray()) cb(e);
            }
        }
        public void SetValueWithoutNotify(string v) { v = v ?? ""; _value = maxLength > 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v; }
        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> cb) => _changed.Add(cb);
        internal override string Text => _value;
        internal override float TextWidth => 120f;
    }

    // ------------------------------------------------------------------ panel, document

    public sealed class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution = new Vector2Int(1920, 1080);
        public PanelScreenMatchMode screenMatchMode;
        public float match;
        public float sortingOrder;
        public RenderTexture targetTexture;
    }

    /// <summary>One document's tree: focus, pointer capture and the plain layout.</summary>
    public sealed class Panel
    {
        internal readonly VisualElement Root = new VisualElement { name = "root" };
        internal readonly Dictionary<int, VisualElement> Captured = new Dictionary<int, VisualElement>();
        internal VisualElement Focused;
        internal Panel() { Root.Panel = this; }

        public VisualElement Capturing(int pointerId) { VisualElement c; return Captured.TryGetValue(pointerId, out c) ? c : null; }

        internal void SetFocus(VisualElement e)
        {
            if (Focused == e) return;
            VisualElement was = Focused;
            Focused = e;
            if (was != null) was.Send(new FocusOutEvent());
            if (e != null) e.Send(new FocusInEvent());
        }

        /// <summary>Lays the tree out on the screen and sends GeometryChangedEvent to what moved or resized.</summary>
        public void Layout()
        {
            // Layout happens only when this method is called, and every layout stays NaN until
            // then; Unity lays panels out on its own each frame.
            var changed = new List<(VisualElement, Rect, Rect)>();
            Place(Root, new Rect(0, 0, Screen.width, Screen.height), changed);
            foreach (var (e, was, now) in changed) e.Send(new GeometryChangedEvent { oldRect = was, newRect = now });
        }

        private static float Px(StyleLength l, float parent) => l.Resolve(parent) ?? 0f;

        private static void Place(VisualElement e, Rect r, List<(VisualElement, Rect, Rect)> changed)
        {
            if (!(e.layout.x == r.x && e.layout.y == r.y && e.layout.width == r.width && e.layout.height == r.height)) changed.Add((e, e.layout, r));
            e.layout = r;
            IStyle s = e.style;
            float pl = Px(s.paddingLeft, r.width), pt = Px(s.paddingTop, r.height), pr = Px(s.paddingRight, r.width), pb = Px(s.paddingBottom, r.height);
            float innerW = Math.Max(0f, r.width - pl - pr), innerH = Math.Max(0f, r.height - pt - pb);
            // Only Row counts as a row, so RowReverse lays out as a column, and justify, align,
            // wrap and shrink are not read, while Unity's flex layout honours them.
            bool row = s.flexDirection.value == FlexDirection.Row;
            var flow = e.Children().Where(c => c.visible && c.style.position.value != Position.Absolute).ToList();
            var sizes = flow.Select(c => Size(c, innerW, innerH, row)).ToList();
            float used = sizes.Sum(z => row ? z.x : z.y) + flow.Sum(c => row ? Px(c.style.marginLeft, innerW) + Px(c.style.marginRight, innerW) : Px(c.style.marginTop, innerH) + Px(c.style.marginBottom, innerH));
            float grow = flow.Sum(c => c.style.flexGrow.value);
            float spare = Math.Max(0f, (row ? innerW : innerH) - used);
            float at = row ? pl : pt;
            for (int i = 0; i < flow.Count; i++)
            {
                VisualElement c = flow[i];
                Vector2 z = sizes[i];
                if (grow > 0f && c.style.flexGrow.value > 0f) { if (row) z.x += spare * c.style.flexGrow.value / grow; else z.y += spare * c.style.flexGrow.value / grow; }
                if (row)
                {
                    at += Px(c.style.marginLeft, innerW);
                    Place(c, new Rect(at, pt + Px(c.style.marginTop, innerH), z.x, z.y), changed);
                    at += z.x + Px(c.style.marginRight, innerW);
                }
                else
                {
                    at += Px(c.style.marginTop, innerH);
                    Place(c, new Rect(pl + Px(c.style.marginLeft, innerW), at, z.x, z.y), changed);
                    at += z.y + Px(c.style.marginBottom, innerH);
                }
            }
            foreach (VisualElement c in e.Children().Where(c => c.visible && c.style.position.value == Position.Absolute))
            {
                IStyle cs = c.style;
                Vector2 z = Size(c, r.width, r.height, false);
                float? l = cs.left.Resolve(r.width), rt = cs.right.Resolve(r.width), t = cs.top.Resolve(r.height), b = cs.bottom.Resolve(r.height);
                if (cs.width.Resolve(r.width) == null && l != null && rt != null) z.x = r.width - l.Value - rt.Value;
                if (cs.height.Resolve(r.height) == null && t != null && b != null) z.y = r.height - t.Value - b.Value;
                float x = l ?? (rt != null ? r.width - rt.Value - z.x : 0f), y = t ?? (b != null ? r.height - b.Value - z.y : 0f);
                Place(c, new Rect(x, y, z.x, z.y), changed);
            }
            foreach (VisualElement c in e.Children().Where(c => !c.visible)) Place(c, new Rect(0, 0, 0, 0), changed);
        }

        // The size an element asks for: its fixed size, else the parent's width in a column (its
        // content's width in a row) and its content's height.
        private static Vector2 Size(VisualElement e, float parentW, float parentH, bool inRow)
        {
            IStyle s = e.style;
            float pad = Px(s.paddingTop, parentH) + Px(s.paddingBottom, parentH), padW = Px(s.paddingLeft, parentW) + Px(s.paddingRight, parentW);
            float? w = s.width.Resolve(parentW), h = s.height.Resolve(parentH);
            float width = w ?? (inRow ? Natural(e, parentW, parentH).x + padW : parentW - Px(s.marginLeft, parentW) - Px(s.marginRight, parentW));
            float height = h ?? Natural(e, width - padW, parentH).y + pad;
            float? minH = s.minHeight.Resolve(parentH);
            if (minH != null) height = Math.Max(height, minH.Value);
            return new Vector2(width, height);
        }

        private static Vector2 Natural(VisualElement e, float w, float h)
        {
            var flow = e.Children().Where(c => c.visible && c.style.position.value != Position.Absolute).ToList();
            if (flow.Count == 0)
            {
                // Text height is font size times 1.4, so 30.8 for the default 22; Unity measures
                // it from the font.
                float font = e.style.fontSize.Resolve(h) ?? 22f;
                return e.Text != null ? new Vector2(e.TextWidth, font * 1.4f) : new Vector2(0f, 0f);
            }
            bool row = e.style.flexDirection.value == FlexDirection.Row;
            var sizes = flow.Select(c => Size(c, w, h, row)).ToList();
            float margins = flow.Sum(c => row ? 0f : Px(c.style.marginTop, h) + Px(c.style.marginBottom, h));
            return row ? new Vector2(sizes.Sum(z => z.x), sizes.Max(z => z.y)) : new Vector2(sizes.Max(z => z.x), sizes.Sum(z => z.y) + margins);
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        [NonSerialized] private Panel _panel;
        public PanelSettings panelSettings;
        public Panel panel => _panel ?? (_panel = new Panel());
        public VisualElement rootVisualElement => panel.Root;
    }
}
