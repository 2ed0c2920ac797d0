using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace FensaroCore.Ui;

/// <summary>
/// Log sink for UiKit. Defaults to Unity's Debug; a plugin adapts these to
/// its own logger by assigning the three Sink fields.
/// </summary>
internal static class UiLog
{
    public static Action<string> VerboseSink = s => Debug.Log("[Fensaro UI] " + s);
    public static Action<string> WarnSink = s => Debug.LogWarning("[Fensaro UI] " + s);
    public static Action<string> ErrorSink = s => Debug.LogError("[Fensaro UI] " + s);

    public static void Verbose(string s) => VerboseSink?.Invoke(s);
    public static void Warn(string s) => WarnSink?.Invoke(s);
    public static void Error(string s) => ErrorSink?.Invoke(s);
}

/// <summary>
/// Shared UI Toolkit plumbing: one PanelSettings that scales with the
/// screen of whatever resolution Valheim is running in, the Norse fonts
/// converted to runtime font assets, and the styling helpers every window
/// is built from.
/// </summary>
internal static class UiKit
{
    // Font scale, one place so nothing is eyeballed.
    internal const int TitleSize = 34;
    internal const int SectionSize = 24;
    internal const int FontSize = 22;
    internal const int ButtonSize = 21;
    internal const int SmallSize = 18;

    // Palette - Norse wood panel with gold, Norsebold display type.
    internal static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.96f);
    internal static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.96f);
    internal static readonly Color PanelHover = new Color(0.19f, 0.145f, 0.098f, 0.96f);
    internal static readonly Color Border = new Color(0.45f, 0.33f, 0.17f, 0.95f);
    internal static readonly Color Gold = new Color(1f, 0.72f, 0.36f, 1f);
    internal static readonly Color GoldDim = new Color(0.72f, 0.52f, 0.26f, 1f);
    internal static readonly Color Text = new Color(0.92f, 0.87f, 0.77f, 1f);
    internal static readonly Color TextDim = new Color(0.7f, 0.64f, 0.55f, 1f);
    internal static readonly Color Track = new Color(0.03f, 0.025f, 0.02f, 1f);
    internal static readonly Color OnDark = new Color(0.10f, 0.07f, 0.03f, 1f);

    /// <summary>
    /// Name of the owning mod, put into the name of the UI GameObject so
    /// the panels of several mods can be told apart. Defaults to the
    /// assembly's name.
    /// </summary>
    internal static string Owner = typeof(UiKit).Assembly.GetName().Name;

    private static UIDocument _doc;
    private static Font _bodyFont, _titleFont;
    private static FontAsset _bodyAsset, _titleAsset;

    /// <summary>The PanelSettings this UI is scaled with.</summary>
    internal static PanelSettings Settings { get; private set; }

    /// <summary>
    /// The UI Toolkit root, created on first use on its own GameObject.
    /// Stays null if the panel could not be created.
    /// </summary>
    internal static VisualElement Root
    {
        get
        {
            if (_doc == null)
                Create();
            return _doc != null ? _doc.rootVisualElement : null;
        }
    }

    /// <summary>The UI is torn down with the mod, so a reload makes a
    /// fresh one.</summary>
    internal static void Reset()
    {
        if (_doc != null)
            UnityEngine.Object.DestroyImmediate(_doc.gameObject);
        _doc = null;
        // Create makes the panel settings and the font assets anew, so these go with the panel.
        var made = new List<UnityEngine.Object> { Settings, _titleAsset, _bodyAsset };
        if (_bodyAsset != null && _bodyAsset.fallbackFontAssetTable != null)
            made.AddRange(_bodyAsset.fallbackFontAssetTable);
        foreach (UnityEngine.Object o in made)
            if (o != null)
                UnityEngine.Object.DestroyImmediate(o);
        Settings = null;
        _bodyAsset = _titleAsset = null;
    }

    private static void Create()
    {
        try
        {
            PanelSettings ps = ScriptableObject.CreateInstance<PanelSettings>();
            ps.name = "Fensaro_PanelSettings";
            // Lay the UI out as if the game ran at 1920x1080 whatever the
            // actual resolution: the panel rescales every element by the
            // screen's height so 1440x900, 1920x1080 and 4K all look the
            // same proportionally.
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.referenceResolution = new Vector2Int(1920, 1080);
            ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            ps.match = 1f;
            ps.sortingOrder = 500; // over Valheim's UI
            Settings = ps;
            GameObject host = new GameObject("Fensaro_UI_" + Owner);
            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(host);
            _doc = host.AddComponent<UIDocument>();
            _doc.panelSettings = ps;
            VisualElement root = _doc.rootVisualElement;
            root.style.position = Position.Absolute;
            root.style.left = 0;
            root.style.top = 0;
            root.style.right = 0;
            root.style.bottom = 0;
            // The root itself takes no clicks, so whatever is under it
            // still gets them where no window is.
            root.pickingMode = PickingMode.Ignore;
            string fontInfo = LoadFonts();
            Font(root, false);
            root.style.color = Text;
            root.style.fontSize = UiKit.FontSize;
            UiLog.Verbose("UiKit: UI Toolkit panel made (scale with screen " + Screen.width + "x" + Screen.height
                + " from 1920x1080, " + fontInfo + ")");
        }
        catch (Exception e)
        {
            UiLog.Error("UiKit: UI Toolkit could not be started - the menus of this mod are not available: " + e);
            _doc = null;
        }
    }

    private static string LoadFonts()
    {
        // Find the fonts named Norse, Norsebold and the emoji font.
        Font emoji = null;
        foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (f == null)
                continue;
            switch (f.name)
            {
                case "Norse":
                    _bodyFont = f;
                    break;
                case "Norsebold":
                    _titleFont = f;
                    break;
                case "NotoEmoji-Regular":
                    emoji = f;
                    break;
            }
        }

        if (_titleFont == null)
            _titleFont = _bodyFont;
        if (_bodyFont == null)
            _bodyFont = _titleFont;
        if (emoji == null)
            emoji = UnityEngine.Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Emoji" }, 32);
        FontAsset emojiAsset = MakeAsset(emoji, null);
        _bodyAsset = MakeAsset(_bodyFont, emojiAsset);
        _titleAsset = _titleFont == _bodyFont ? _bodyAsset : MakeAsset(_titleFont, emojiAsset);
        return "text font " + Describe(_bodyFont, _bodyAsset) + ", title font " + Describe(_titleFont, _titleAsset)
            + ", emoji font " + Describe(emoji, emojiAsset);
    }

    private static string Describe(Font f, FontAsset a)
    {
        if (f == null)
            return "MISSING";
        return "'" + f.name + "'" + (a != null ? " (font asset made)" : " (legacy font, no emoji fallback)");
    }

    private static FontAsset MakeAsset(Font f, FontAsset fallback)
    {
        if (f == null)
            return null;
        try
        {
            FontAsset a = FontAsset.CreateFontAsset(f);
            if (a == null)
            {
                UiLog.Warn("UiKit: font asset from '" + f.name + "' could not be made");
                return null;
            }
            a.name = "Fensaro_" + f.name;
            if (fallback != null)
            {
                if (a.fallbackFontAssetTable == null)
                    a.fallbackFontAssetTable = new List<FontAsset>();
                a.fallbackFontAssetTable.Add(fallback);
            }
            return a;
        }
        catch (Exception e)
        {
            UiLog.Warn("UiKit: font asset from '" + f.name + "' failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Point an element at one of the Norse fonts. Body font, or
    /// bold display type for titles.
    /// </summary>
    internal static void Font(VisualElement e, bool title)
    {
        FontAsset a = title ? _titleAsset : _bodyAsset;
        Font f = title ? _titleFont : _bodyFont;
        if (a != null)
            e.style.unityFontDefinition = FontDefinition.FromSDFFont(a);
        else if (f != null)
            e.style.unityFont = f;
    }

    /// <summary>Round all four corners of an element.</summary>
    internal static void Radius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    /// <summary>
    /// The same border width and color on all four sides.
    /// </summary>
    internal static void Borders(VisualElement e, float w, Color c)
    {
        e.style.borderTopWidth = w;
        e.style.borderRightWidth = w;
        e.style.borderBottomWidth = w;
        e.style.borderLeftWidth = w;
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    /// <summary>
    /// Padding, vertical and horizontal, set on each side separately.
    /// </summary>
    internal static void Pad(VisualElement e, float v, float h)
    {
        e.style.paddingTop = v;
        e.style.paddingBottom = v;
        e.style.paddingLeft = h;
        e.style.paddingRight = h;
    }

    /// <summary>
    /// Fade/slide between style changes instead of snapping. The listed
    /// properties are transitioned with one duration.
    /// </summary>
    internal static void Fade(VisualElement e, params string[] props)
    {
        List<StylePropertyName> names = new List<StylePropertyName>();
        foreach (string p in props)
            names.Add(new StylePropertyName(p));
        e.style.transitionProperty = names;
        e.style.transitionDuration = new List<TimeValue>
        {
            new TimeValue(0.12f, TimeUnit.Second)
        };
    }

    internal static Label Label(string text, float size, Color color, bool title = false)
    {
        Label l = new Label(text) { pickingMode = PickingMode.Ignore };
        l.style.fontSize = size;
        l.style.color = color;
        if (title)
            Font(l, true);
        return l;
    }

    // ---- Window frame ----

    /// <summary>
    /// The window box itself: default size and position, dark panel with a
    /// gold accent on top, and a title bar. Returns the box and hands
    /// back its content area - the panel specific part.
    /// </summary>
    internal static VisualElement Window(string title, string footer, Action onClose, out UiScroll body)
    {
        VisualElement w = new VisualElement() { name = "fensaro-window" };
        // Absolute takes the panel out of the flow layout, so width is
        // really the box's width, and right/top put it where they say.
        w.style.position = Position.Absolute;
        w.style.width = 760;
        // At most 60% of the screen wide; 5% from the right and 15% from
        // the top it sits the same at every resolution.
        w.style.maxWidth = Length.Percent(60);
        w.style.height = Length.Percent(70);
        w.style.right = Length.Percent(5);
        w.style.left = StyleKeyword.Auto;
        w.style.top = Length.Percent(15);
        UiLog.Verbose("UiKit: window '" + title + "' opened 5% from the right edge, 15% from the top");
        w.style.backgroundColor = Panel;
        Radius(w, 8);
        Borders(w, 2, Border);
        w.style.borderTopColor = Gold;
        w.style.flexDirection = FlexDirection.Column;
        // The panel swallows its own pointer events so clicking inside it
        // does not pass through to whatever is under it.
        w.pickingMode = PickingMode.Position;
        w.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.SpaceBetween;
        bar.style.alignItems = Align.Center;
        bar.style.flexShrink = 0f;
        Pad(bar, 12, 18);
        bar.style.borderBottomWidth = 1;
        bar.style.borderBottomColor = Border;
        Label t = Label(title.ToUpperInvariant(), TitleSize, Gold, true);
        t.style.letterSpacing = 2;
        bar.Add(t);
        bar.Add(UiControls.Button("X", onClose, false)); // X is a letter, not emoji, so the body font draws it
        w.Add(bar);
        Drag(bar, w);

        body = new UiScroll(title);
        Pad(body.Content, 14, 18);
        w.Add(body.Root);

        Label hint = Label(footer ?? "", SmallSize, TextDim);
        hint.style.alignSelf = Align.Center;
        hint.style.marginTop = 4;
        hint.style.marginBottom = 8;
        hint.style.flexShrink = 0f;
        w.Add(hint);
        return w;
    }

    /// <summary>
    /// Drag a window by its title bar. The window is positioned by left/top
    /// from then on, so right stops applying (it is a different coordinate
    /// and would otherwise fight the new position). At least 80px of the
    /// window stay on screen sideways and it cannot go above the top or
    /// below the bottom edge, so it can always be brought back.
    /// </summary>
    private static void Drag(VisualElement handle, VisualElement target)
    {
        bool dragging = false;
        Vector2 start = Vector2.zero, origin = Vector2.zero;
        handle.RegisterCallback<PointerDownEvent>(
            e =>
            {
                if (e.button != 0 || e.target is Button)
                    return;
                dragging = true;
                start = e.position;
                origin = new Vector2(target.layout.x, target.layout.y);
                target.style.right = StyleKeyword.Auto;
                PointerCaptureHelper.CapturePointer(handle, e.pointerId);
            },
            TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerMoveEvent>(
            e =>
            {
                if (!dragging)
                    return;
                Vector2 p = origin + (Vector2)e.position - start;
                VisualElement parent = target.parent;
                float right = parent != null ? parent.resolvedStyle.width - 80f : 2000f;
                float bottom = parent != null ? parent.resolvedStyle.height - 40f : 2000f;
                target.style.left = Mathf.Clamp(p.x, -target.resolvedStyle.width + 80f, right);
                target.style.top = Mathf.Clamp(p.y, 0f, bottom);
            },
            TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerUpEvent>(
            e =>
            {
                if (!dragging)
                    return;
                dragging = false;
                PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
                UiLog.Verbose("UiKit: window moved to " + target.resolvedStyle.left.ToString("0") + ", "
                    + target.resolvedStyle.top.ToString("0"));
            },
            TrickleDown.NoTrickleDown);
    }
}

/// <summary>
/// Vertical scroll box: a clipped viewport, a content column the panels
/// fill, and a scrollbar with a draggable thumb. Scrolling is driven by a
/// wheel callback plus dragging the thumb, both clamped to the measured
/// layout so the scroll offset cannot drift out of range.
/// </summary>
internal sealed class UiScroll
{
    private const float BarWidth = 8f;
    private const float WheelStep = 60f;
    private const float MinThumb = 28f;

    internal readonly VisualElement Root;
    internal readonly VisualElement Content;
    private readonly VisualElement _viewport;
    private readonly VisualElement _bar;
    private readonly VisualElement _thumb;
    private readonly string _name;
    private float _offset;

    internal UiScroll(string name)
    {
        _name = name;
        Root = new VisualElement() { name = "fensaro-scroll", userData = this };
        Root.style.flexDirection = FlexDirection.Row;
        Root.style.flexGrow = 1;
        // Can take whatever height the parent column has left rather than
        // its content height (which for the content here is the whole
        // scrollable list).
        Root.style.flexShrink = 1;
        Root.style.minHeight = 40;

        // The viewport clips and carries no padding of its own, so the
        // padding lives on the content and scrolls with it.
        _viewport = new VisualElement();
        _viewport.style.flexGrow = 1;
        _viewport.style.flexShrink = 1;
        _viewport.style.overflow = Overflow.Hidden;
        Root.Add(_viewport);

        Content = new VisualElement();
        Content.style.position = Position.Absolute;
        Content.style.left = 0;
        Content.style.right = 0;
        Content.style.top = 0;
        Content.style.flexDirection = FlexDirection.Column;
        _viewport.Add(Content);

        _bar = new VisualElement();
        _bar.style.width = BarWidth;
        _bar.style.flexShrink = 0f;
        _bar.style.marginLeft = 4;
        _bar.style.marginRight = 4;
        _bar.style.marginTop = 6;
        _bar.style.marginBottom = 6;
        _bar.style.backgroundColor = UiKit.Track;
        UiKit.Radius(_bar, 4);
        _thumb = new VisualElement();
        _thumb.style.position = Position.Absolute;
        _thumb.style.left = 0;
        _thumb.style.right = 0;
        _thumb.style.top = 0;
        _thumb.style.height = MinThumb;
        _thumb.style.backgroundColor = UiKit.GoldDim;
        UiKit.Radius(_thumb, 4);
        _thumb.RegisterCallback<PointerEnterEvent>(e => _thumb.style.backgroundColor = UiKit.Gold);
        _thumb.RegisterCallback<PointerLeaveEvent>(e => _thumb.style.backgroundColor = UiKit.GoldDim);
        _bar.Add(_thumb);
        Root.Add(_bar);

        _viewport.RegisterCallback<GeometryChangedEvent>(e => Clamp());
        Content.RegisterCallback<GeometryChangedEvent>(e => Clamp());
        Root.RegisterCallback<WheelEvent>(
            e =>
            {
                ScrollBy(e.delta.y * WheelStep / 3f);
                e.StopPropagation();
            });
        Drag();
    }

    private float ContentH => Content.layout.height;
    private float ViewH => _viewport.layout.height;
    private float Max
    {
        get
        {
            float m = ContentH - ViewH;
            return m > 0f && !float.IsNaN(m) ? m : 0f;
        }
    }

    internal void ScrollBy(float d)
    {
        _offset += d;
        Clamp();
    }

    internal void ScrollTo(float y)
    {
        _offset = y;
        Clamp();
    }

    /// <summary>
    /// Clamp the scroll to the content, move the content and size/position
    /// the thumb. Called whenever the layout settles and whenever the user
    /// scrolls.
    /// </summary>
    private void Clamp()
    {
        float max = Max;
        _offset = Mathf.Clamp(_offset, 0f, max);
        Content.style.top = -_offset;
        bool need = max > 0.5f;
        _bar.style.display = need ? DisplayStyle.Flex : DisplayStyle.None;
        if (!need)
            return;
        float barH = _bar.layout.height;
        if (float.IsNaN(barH) || barH <= 0f)
            return;
        float thumbH = Mathf.Max(MinThumb, barH * ViewH / Mathf.Max(1f, ContentH));
        _thumb.style.height = thumbH;
        _thumb.style.top = (barH - thumbH) * (_offset / max);
    }

    /// <summary>
    /// The thumb is draggable, the bar itself scrolls a page at a time.
    /// </summary>
    private void Drag()
    {
        bool dragging = false;
        float startY = 0f, startOffset = 0f;
        _thumb.RegisterCallback<PointerDownEvent>(
            e =>
            {
                if (e.button != 0)
                    return;
                dragging = true;
                startY = e.position.y;
                startOffset = _offset;
                PointerCaptureHelper.CapturePointer(_thumb, e.pointerId);
                e.StopPropagation();
            },
            TrickleDown.NoTrickleDown);
        _thumb.RegisterCallback<PointerMoveEvent>(
            e =>
            {
                if (!dragging)
                    return;
                float track = _bar.layout.height - _thumb.layout.height;
                if (track > 1f)
                    ScrollTo(startOffset + (e.position.y - startY) / track * Max);
            },
            TrickleDown.NoTrickleDown);
        _thumb.RegisterCallback<PointerUpEvent>(
            e =>
            {
                if (!dragging)
                    return;
                dragging = false;
                PointerCaptureHelper.ReleasePointer(_thumb, e.pointerId);
                UiLog.Verbose("UiScroll '" + _name + "': dragged to " + _offset.ToString("0") + " of " + Max.ToString("0"));
            },
            TrickleDown.NoTrickleDown);
        _bar.RegisterCallback<PointerDownEvent>(
            e =>
            {
                if (e.target != _bar)
                    return;
                // Page up/down toward the click.
                ScrollBy(e.localPosition.y < _thumb.layout.y ? -ViewH * 0.9f : ViewH * 0.9f);
            },
            TrickleDown.NoTrickleDown);
    }
}
