using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FensaroCore.Ui
{
    /// <summary>
    /// The controls the panel is built from: buttons, read-only field buttons, a heading, notes,
    /// labelled rows, text boxes, switches, sliders, drop-downs and a colour picker. Every colour
    /// comes from <see cref="UiKit"/>, so a control stays in the palette even if its caller does
    /// not say so.
    /// </summary>
    internal static class UiControls
    {
        private const float ItemHeight = 40f;
        private const float ListMax = 400f;

        private static readonly string[] Palette = new string[]
        {
            "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22", "#F1C40F",
            "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6", "#FF33FF", "#7F8C8D"
        };

        /// <summary>
        /// A button. <paramref name="primary"/> marks the one a panel defaults to.
        /// </summary>
        internal static Button Button(string text, Action onClick, bool primary = false)
        {
            var b = new Button(() => { UiLog.Verbose("Ui: button '" + text + "' pressed"); if (onClick != null) onClick(); })
            {
                text = text
            };
            var fill = primary ? UiKit.GoldDim : UiKit.PanelLight;
            var lit = primary ? UiKit.Gold : UiKit.PanelHover;
            b.style.backgroundColor = fill;
            b.style.color = primary ? UiKit.OnDark : UiKit.Text;
            b.style.fontSize = UiKit.ButtonSize;
            UiKit.Borders(b, 1, UiKit.Border);
            UiKit.Radius(b, 4);
            UiKit.Pad(b, 6, 14);
            b.style.flexShrink = 0;
            b.style.marginLeft = 3;
            b.style.marginRight = 3;
            b.style.marginTop = 3;
            b.style.marginBottom = 3;
            UiKit.Fade(b, "background-color");
            b.RegisterCallback<PointerEnterEvent>(e => b.style.backgroundColor = lit);
            b.RegisterCallback<PointerLeaveEvent>(e => b.style.backgroundColor = fill);
            return b;
        }

        /// <summary>
        /// A value shown as a button in the field colours; clicking it runs the caller's action,
        /// usually opening a list or a picker.
        /// </summary>
        internal static Button Field(string text, Action onClick)
        {
            var b = new Button(() => { UiLog.Verbose("Ui: field '" + text + "' opened"); if (onClick != null) onClick(); })
            {
                text = text
            };
            b.style.backgroundColor = UiKit.Track;
            b.style.color = UiKit.Gold;
            b.style.fontSize = UiKit.FontSize;
            UiKit.Borders(b, 1, UiKit.Border);
            UiKit.Radius(b, 4);
            UiKit.Pad(b, 5, 10);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.flexShrink = 0;
            b.style.marginLeft = 0;
            b.style.marginRight = 0;
            UiKit.Fade(b, "border-top-color", "border-bottom-color", "border-left-color", "border-right-color");
            b.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(b, 1, UiKit.Gold));
            b.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(b, 1, UiKit.Border));
            return b;
        }

        /// <summary>
        /// A section heading with a rule under it.
        /// </summary>
        internal static VisualElement Heading(string text)
        {
            var group = new VisualElement { style = { flexShrink = 0, marginTop = 16, marginBottom = 6 } };
            var title = UiKit.Label(text.ToUpperInvariant(), UiKit.SectionSize, UiKit.Gold, true);
            title.style.letterSpacing = 1.5f;
            group.Add(title);
            var rule = new VisualElement();
            rule.style.height = 1;
            rule.style.backgroundColor = UiKit.Border;
            rule.style.marginTop = 4;
            group.Add(rule);
            return group;
        }

        /// <summary>
        /// Grey words under a heading, telling the player what the section is for. Long text wraps.
        /// </summary>
        internal static Label Note(string text)
        {
            var label = UiKit.Label(text, UiKit.SmallSize, UiKit.TextDim, false);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexShrink = 0;
            label.style.marginTop = 2;
            label.style.marginBottom = 2;
            return label;
        }

        /// <summary>
        /// A labelled row: a fixed-width name on the left and the control filling the rest.
        /// </summary>
        internal static VisualElement Row(string label, VisualElement control)
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, marginTop = 4, marginBottom = 4 } };
            var name = UiKit.Label(label, UiKit.FontSize, UiKit.Text, false);
            name.style.width = 170;
            name.style.flexShrink = 0;
            row.Add(name);
            control.style.flexGrow = 1;
            control.style.flexShrink = 1;
            row.Add(control);
            return row;
        }

        /// <summary>
        /// Items on one line, wrapping onto the next when the panel is too narrow.
        /// </summary>
        internal static VisualElement Line(params VisualElement[] items)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.flexWrap = Wrap.Wrap;
            line.style.alignItems = Align.Center;
            line.style.flexShrink = 0;
            foreach (var item in items)
            {
                line.Add(item);
            }

            return line;
        }

        /// <summary>
        /// A one-line text box. Typing calls <paramref name="changed"/> with the whole string, which
        /// the caller validates.
        /// </summary>
        internal static TextField TextField(string value, int maxLength, Action<string> changed)
        {
            var field = new TextField();
            field.value = value ?? "";
            field.maxLength = maxLength;
            field.style.marginLeft = 0;
            field.style.marginRight = 0;
            field.style.marginTop = 0;
            field.style.marginBottom = 0;
            field.style.flexShrink = 0;
            StyleInput(field, UiKit.FontSize);
            field.RegisterValueChangedCallback(e => { if (changed != null) changed(e.newValue); });
            return field;
        }

        /// <summary>
        /// Styles the text entry inside a text control (gold on dark, gold border while focused).
        /// </summary>
        private static void StyleInput(TextField f, int size)
        {
            var input = f.Q(null, UnityEngine.UIElements.TextField.inputUssClassName) ?? f;
            input.style.backgroundColor = UiKit.Track;
            input.style.color = UiKit.Gold;
            input.style.fontSize = size;
            UiKit.Borders(input, 1, UiKit.Border);
            UiKit.Radius(input, 4);
            UiKit.Pad(input, 5, 8);
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
            f.RegisterCallback<FocusInEvent>(e => UiKit.Borders(input, 1, UiKit.Gold));
            f.RegisterCallback<FocusOutEvent>(e => UiKit.Borders(input, 1, UiKit.Border));
        }

        /// <summary>
        /// An on-off switch drawn as a sliding knob, with the words for it beside it. The whole row
        /// takes the click; the switch and knob ignore the pointer.
        /// </summary>
        internal static VisualElement Toggle(string text, bool on, System.Action<bool> changed)
        {
            bool state = on;
            var knob = new VisualElement { pickingMode = PickingMode.Ignore };
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, marginRight = 6 } };
            UiKit.Pad(row, 5, 8);
            UiKit.Radius(row, 4);
            UiKit.Fade(row, "background-color");
            var sw = new VisualElement { pickingMode = PickingMode.Ignore };
            sw.style.width = 44;
            sw.style.height = 22;
            sw.style.flexShrink = 0;
            sw.style.marginRight = 8;
            UiKit.Radius(sw, 11);
            UiKit.Borders(sw, 1, UiKit.Border);
            UiKit.Fade(sw, "background-color");
            // Moves the knob and recolours both it and the track, so the switch reads at a glance
            // without the player parsing the label.
            Action paint = () =>
            {
                sw.style.backgroundColor = state ? UiKit.GoldDim : UiKit.Track;
                knob.style.left = state ? 24 : 2;
                knob.style.backgroundColor = state ? UiKit.Gold : UiKit.TextDim;
            };
            knob.pickingMode = PickingMode.Ignore;
            knob.style.position = Position.Absolute;
            knob.style.top = 2;
            knob.style.width = 16;
            knob.style.height = 16;
            UiKit.Radius(knob, 8);
            UiKit.Fade(knob, "left", "background-color");
            sw.Add(knob);
            row.Add(sw);
            row.Add(UiKit.Label(text, UiKit.FontSize, UiKit.Text, false));
            // Rows draw their own hover because the row is the thing the cursor is over.
            row.RegisterCallback<PointerEnterEvent>(e => row.style.backgroundColor = UiKit.PanelLight);
            row.RegisterCallback<PointerLeaveEvent>(e => row.style.backgroundColor = Color.clear);
            row.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                state = !state;
                paint();
                UiLog.Verbose("Ui: switch '" + text + "' " + (state ? "on" : "off"));
                if (changed != null) changed(state);
            });
            paint();
            return row;
        }

        /// <summary>
        /// The slider's value and parts, shared by the handlers in <see cref="Slider"/>.
        /// </summary>
        private sealed class SliderState
        {
            public float Max;
            public float Min;
            public float Value;
            public VisualElement Fill;
            public VisualElement Handle;
            public bool Editing;
            public TextField Input;
            public string Format;
            public Action<float> Changed;
            public VisualElement Hit;

            // Moves the fill and handle to the value and, unless the box is being edited, shows
            // the value in it.
            internal void Paint()
            {
                float at = this.Max > this.Min ? Mathf.InverseLerp(this.Min, this.Max, this.Value) : 0f;
                this.Fill.style.width = Length.Percent(at * 100f);
                this.Handle.style.left = Length.Percent(at * 100f);
                if (!this.Editing)
                {
                    this.Input.SetValueWithoutNotify(this.Value.ToString(this.Format));
                }
            }
        }

        /// <summary>
        /// A range slider: a drag track with a filled part and a handle, and a typed box on the right
        /// sharing one value. Dragging is driven by pointer capture, so the handle keeps following
        /// when the pointer leaves the track.
        /// </summary>
        internal static VisualElement Slider(float min, float max, float value, string format, Action<float> changed)
        {
            var slider = new SliderState();
            slider.Max = max;
            slider.Min = min;
            slider.Format = format;
            slider.Changed = changed;
            var area = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, minHeight = 34 } };
            slider.Hit = new VisualElement();
            slider.Hit.style.flexGrow = 1;
            slider.Hit.style.height = 24;
            slider.Hit.style.justifyContent = Justify.Center;
            slider.Hit.style.marginRight = 10;
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.height = 6;
            UiKit.Radius(track, 3);
            track.style.backgroundColor = UiKit.Track;
            UiKit.Borders(track, 1, UiKit.Border);
            slider.Hit.Add(track);
            slider.Fill = new VisualElement { pickingMode = PickingMode.Ignore };
            slider.Fill.style.position = Position.Absolute;
            slider.Fill.style.left = 0;
            slider.Fill.style.top = 0;
            slider.Fill.style.bottom = 0;
            slider.Fill.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(slider.Fill, 3);
            track.Add(slider.Fill);
            slider.Handle = new VisualElement { pickingMode = PickingMode.Ignore };
            slider.Handle.style.position = Position.Absolute;
            slider.Handle.style.top = 4;
            slider.Handle.style.width = 16;
            slider.Handle.style.height = 16;
            slider.Handle.style.marginLeft = -8;
            UiKit.Radius(slider.Handle, 8);
            slider.Handle.style.backgroundColor = UiKit.Gold;
            UiKit.Borders(slider.Handle, 1, UiKit.OnDark);
            slider.Hit.Add(slider.Handle);
            area.Add(slider.Hit);
            slider.Input = new TextField
            {
                maxLength = 8
            };
            slider.Input.style.width = 80;
            slider.Input.style.flexShrink = 0;
            slider.Input.style.marginLeft = 0;
            slider.Input.style.marginRight = 0;
            slider.Input.style.marginTop = 0;
            slider.Input.style.marginBottom = 0;
            StyleInput(slider.Input, 19);
            area.Add(slider.Input);
            slider.Value = Mathf.Clamp(value, slider.Min, slider.Max);
            slider.Editing = false;
            // Dragging: the pointer captures the hit strip, every move sets the value, and releasing
            // logs the final value. Capture keeps the drag alive outside the strip.
            // Sets the value, keeps it in range, repaints and reports it.
            Action<float, string> set = delegate(float nv, string how)
            {
                slider.Value = Mathf.Clamp(nv, slider.Min, slider.Max);
                slider.Paint();
                if (slider.Changed != null) slider.Changed(slider.Value);
            };
            Action<float> fromX = delegate(float x)
            {
                float w = slider.Hit.resolvedStyle.width;
                if (w > 1f)
                {
                    set(Mathf.Lerp(slider.Min, slider.Max, Mathf.Clamp01(x / w)), "drag");
                }
            };
            slider.Hit.RegisterCallback<PointerDownEvent>(e =>
            {
                slider.Hit.CapturePointer(e.pointerId);
                fromX(e.localPosition.x);
                e.StopPropagation();
            });
            slider.Hit.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (slider.Hit.HasPointerCapture(e.pointerId)) fromX(e.localPosition.x);
            });
            slider.Hit.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!slider.Hit.HasPointerCapture(e.pointerId)) return;
                slider.Hit.ReleasePointer(e.pointerId);
                UiLog.Verbose("Ui: slider set to " + slider.Value.ToString(slider.Format));
            });
            // Typing: while the box has focus, repaints leave its text alone; the number is read
            // back once focus leaves or Enter is pressed.
            // Reads the box: an accepted number sets the value and applies it; anything else keeps
            // the current value and puts it back on screen.
            Action commit = delegate()
            {
                float parsed;
                if (float.TryParse((slider.Input.value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    set(parsed, "typed");
                    UiLog.Verbose("Ui: slider typed " + slider.Value.ToString(slider.Format));
                }
                else
                {
                    UiLog.Verbose("Ui: slider input '" + slider.Input.value + "' is not a number, kept " + slider.Value.ToString(slider.Format));
                    slider.Paint();
                }
            };
            slider.Input.RegisterCallback<FocusInEvent>(e => slider.Editing = true);
            slider.Input.RegisterCallback<FocusOutEvent>(e => { if (!slider.Editing) return; slider.Editing = false; commit(); });
            slider.Input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                e.StopPropagation();
                slider.Editing = false;
                commit();
                slider.Input.Blur();
            });
            slider.Paint();
            return area;
        }

        /// <summary>
        /// A drop-down that shows the current choice as a button and, when clicked, opens a list of
        /// every option over a shaded backdrop in the panel root. Picking an entry or clicking the
        /// shade closes it.
        /// </summary>
        internal static Button Dropdown(IList<string> options, string current, Func<string, string> label, Action<string> chosen)
        {
            Button field = null;
            string cur = current;
            VisualElement openList = null;
            field = Field(label(current) + "  ▾", delegate()
            {
                var root = UiKit.Root;
                if (root == null) return;
                var shade = new VisualElement { name = "fensaro-dropdown" };
                shade.style.position = Position.Absolute;
                shade.style.left = 0;
                shade.style.top = 0;
                shade.style.right = 0;
                shade.style.bottom = 0;
                shade.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
                var list = new VisualElement();
                var fieldBounds = field.worldBound;
                float height = Mathf.Min(ListMax, options.Count * ItemHeight + 12f);
                float top = fieldBounds.yMax + height > root.layout.height ? Mathf.Max(0f, fieldBounds.yMin - height) : fieldBounds.yMax + 2f;
                list.style.position = Position.Absolute;
                list.style.left = fieldBounds.xMin;
                list.style.top = top;
                list.style.width = Mathf.Max(fieldBounds.width, 260f);
                list.style.height = height;
                list.style.backgroundColor = new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f);
                UiKit.Borders(list, 1, UiKit.Gold);
                UiKit.Radius(list, 6);
                UiKit.Pad(list, 4, 4);
                var scroll = new UiScroll("drop-down");
                list.Add(scroll.Root);
                foreach (var option in options)
                {
                    var item = UiKit.Label(label(option), UiKit.FontSize, option == cur ? UiKit.Gold : UiKit.Text, false);
                    item.pickingMode = PickingMode.Position;
                    item.style.height = 36;
                    item.style.unityTextAlign = TextAnchor.MiddleLeft;
                    item.style.flexShrink = 0;
                    UiKit.Pad(item, 0, 10);
                    UiKit.Radius(item, 4);
                    UiKit.Fade(item, "background-color");
                    item.RegisterCallback<PointerEnterEvent>(e => item.style.backgroundColor = UiKit.PanelHover);
                    item.RegisterCallback<PointerLeaveEvent>(e => item.style.backgroundColor = Color.clear);
                    item.RegisterCallback<PointerDownEvent>(e =>
                    {
                        if (e.button != 0) return;
                        cur = option;
                        field.text = label(option) + "  ▾";
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down chose '" + option + "'");
                        if (chosen != null) chosen(option);
                    });
                    scroll.Content.Add(item);
                }
                shade.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.target == shade)
                    {
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down closed without a choice");
                    }
                });
                shade.Add(list);
                root.Add(shade);
                openList = shade;
                // Open with the current entry in view rather than the list's top, so a long list
                // does not reset to the first item each time it opens.
                var at = options.IndexOf(cur);
                if (at > 3)
                {
                    scroll.ScrollTo((at - 3) * ItemHeight);
                }

                UiLog.Verbose("Ui: drop-down opened with " + options.Count + " option(s), current '" + cur + "'");
            });
            // The list lives in the panel root, and the shade only removes itself on a pick or a stray
            // click. If its field leaves the panel while the list is open, take the list out with it.
            field.RegisterCallback<DetachFromPanelEvent>(e =>
            {
                var gone = openList;
                openList = null;
                if (gone == null || gone.parent == null) return;
                gone.RemoveFromHierarchy();
                UiLog.Verbose("Ui: drop-down closed because its field left the panel");
            });
            return field;
        }
        /// <summary>
        /// A colour picker: a preview, a wrap of palette swatches, red, green and blue sliders and an
        /// editable hex box, all building the hexadecimal value the colour settings expect. A typed
        /// hex is validated before it is applied. <paramref name="set"/> puts a new hex in without
        /// reporting it.
        /// </summary>
        internal static VisualElement ColorPicker(string hex, Action<string> changed, out Action<string> set)
        {
            // The picker's mutable state and its actions, shared with the handlers below.
            var pick = new ColorState();
            pick.Changed = changed;
            var row = new VisualElement();
            row.style.flexShrink = 0;
            if (!ColorUtility.TryParseHtmlString(hex ?? "#FFFFFF", out pick.Current)) pick.Current = Color.white;
            pick.Preview = new VisualElement();
            pick.Preview.style.height = 26;
            UiKit.Radius(pick.Preview, 4);
            UiKit.Borders(pick.Preview, 1, UiKit.Border);
            row.Add(pick.Preview);
            var box = new VisualElement();
            box.style.flexDirection = FlexDirection.Row;
            box.style.flexWrap = Wrap.Wrap;
            box.style.flexShrink = 0;
            box.style.marginTop = 8;
            box.style.marginBottom = 4;
            row.Add(box);
            pick.Sliders = new VisualElement();
            pick.Sliders.style.flexShrink = 0;
            row.Add(pick.Sliders);
            pick.Field = null;
            foreach (var h in Palette)
            {
                Color pc;
                ColorUtility.TryParseHtmlString(h, out pc);
                var sw = new VisualElement();
                sw.style.width = 28;
                sw.style.height = 28;
                sw.style.marginRight = 6;
                sw.style.marginTop = 4;
                sw.style.backgroundColor = pc;
                UiKit.Radius(sw, 4);
                UiKit.Borders(sw, 1, UiKit.Border);
                sw.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(sw, 2, UiKit.Gold));
                sw.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(sw, 1, UiKit.Border));
                sw.RegisterCallback<PointerDownEvent>(e =>
                {
                    pick.Current = pc;
                    pick.BuildSliders();
                    pick.Draw(false);
                });
                box.Add(sw);
            }
            pick.Field = TextField("#" + ColorUtility.ToHtmlStringRGB(pick.Current), 7, new System.Action<string>(pick.Typed));
            pick.Field.style.width = 130;
            pick.Field.style.flexGrow = 0;
            var hexRow = Row("Hex", pick.Field);
            pick.Field.style.flexGrow = 0;
            row.Add(hexRow);
            pick.BuildSliders();
            pick.Preview.style.backgroundColor = pick.Current;
            set = new System.Action<string>(pick.Set);
            return row;
        }

        private sealed class ColorState
        {
            public Color Current;
            public VisualElement Preview;
            public TextField Field;
            public Action<string> Changed;
            public VisualElement Sliders;

            internal void Draw(bool fromField)
            {
                var hex = "#" + ColorUtility.ToHtmlStringRGB(this.Current);
                this.Preview.style.backgroundColor = this.Current;
                if (!fromField && this.Field != null)
                {
                    this.Field.SetValueWithoutNotify(hex);
                }

                if (this.Changed != null)
                {
                    this.Changed(hex);
                }
            }

            internal void BuildSliders()
            {
                this.Sliders.Clear();
                this.Sliders.Add(UiControls.Row("Red", UiControls.Slider(0, 255, this.Current.r * 255f, "0", delegate(float v)
                {
                    this.Current.r = v / 255f;
                    this.Draw(false);
                })));
                this.Sliders.Add(UiControls.Row("Green", UiControls.Slider(0, 255, this.Current.g * 255f, "0", delegate(float v)
                {
                    this.Current.g = v / 255f;
                    this.Draw(false);
                })));
                this.Sliders.Add(UiControls.Row("Blue", UiControls.Slider(0, 255, this.Current.b * 255f, "0", delegate(float v)
                {
                    this.Current.b = v / 255f;
                    this.Draw(false);
                })));
            }

            internal void Typed(string v)
            {
                Color parsed;
                if (v.TrimStart('#').Length != 6 || !ColorUtility.TryParseHtmlString(v.StartsWith("#") ? v : "#" + v, out parsed)) return;
                if (ColorUtility.ToHtmlStringRGB(parsed) == ColorUtility.ToHtmlStringRGB(this.Current))
                {
                    UiLog.Verbose("Ui: colour hex " + v + " = current colour, sliders kept");
                    return;
                }

                this.Current = parsed;
                this.BuildSliders();
                this.Draw(true);
                UiLog.Verbose("Ui: colour typed " + v + ", sliders set");
            }

            internal void Set(string h)
            {
                Color applied;
                if (ColorUtility.TryParseHtmlString(h, out applied))
                {
                    this.Current = applied;
                    this.BuildSliders();
                    this.Field.SetValueWithoutNotify(h);
                    this.Preview.style.backgroundColor = this.Current;
                }
            }
        }

    }
}
