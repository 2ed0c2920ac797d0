using System;
using System.Globalization;
using FensaroCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace WhipItUp.Ui
{
    // The viewer tab: family picker on the left, a 3D orbit viewport filling the rest.
    internal static class WeaponViewportView
    {
        // `makeScene` builds the 3D rig once, while the tab is being built.
        // A null factory or a null scene means "no 3D here": the plain name placeholder is shown instead.
        // `settings` holds the frame height and camera tuning knobs.
        internal static VisualElement Build(Func<string, string> text, WeaponSelection selection,
            Func<IWeaponScene> makeScene = null, ViewerSettings settings = null, bool picker = true)
        {
            settings = settings ?? new ViewerSettings();
            settings.Clamp(UiLog.Verbose);
            var root = new VisualElement { name = "whipitup-viewer-tab" };
            // A tab in a scrolling page must not be squeezed by flex.
            root.style.flexShrink = 0;

            // A page that shows its own pickers asks for none here.
            if (picker) root.Add(WeaponPicker.Build(text, selection));

            // The frame holds the picture, which fills it edge to edge.
            var frame = new VisualElement { name = "whipitup-viewport" };
            frame.style.flexShrink = 0;
            frame.style.height = settings.FrameHeight;
            frame.style.marginTop = 10;
            frame.style.backgroundColor = UiKit.Track;
            UiKit.Borders(frame, 1, UiKit.Border);
            UiKit.Radius(frame, 4);
            frame.style.overflow = Overflow.Hidden;
            root.Add(frame);

            // The scene is made here; its texture is sized later, in OnResized, at the frame's real size.
            IWeaponScene scene = null;
            try { scene = makeScene?.Invoke(); }
            catch (Exception e) { UiLog.Error("WeaponViewportView: making the 3D scene failed: " + e.GetType().Name + ": " + e.Message); }
            if (scene == null) BuildPlaceholder(text, selection, frame);
            else new Viewport(text, selection, scene, settings, frame);   // self-wires callbacks
            return root;
        }

        // No scene: keep the name card - it still marks the selection for the verbose log.
        static void BuildPlaceholder(Func<string, string> text, WeaponSelection selection, VisualElement frame)
        {
            frame.style.justifyContent = Justify.Center;
            frame.style.alignItems = Align.Center;
            var name = UiKit.Label("", UiKit.SectionSize, UiKit.TextDim, title: true);
            frame.Add(name);
            frame.Add(UiKit.Label(text("whipitup_viewer_unavailable"), UiKit.FontSize, UiKit.TextDim));
            Action show = () =>
            {
                WeaponInfo w = selection.Current;
                name.text = w == null ? "" : w.Name;
                UiLog.Verbose("WeaponViewportView: no 3D scene, showing the name of " + (w == null ? "no weapon" : w.ToString()));
            };
            selection.Changed += show;
            show();
        }

        // ------------------------------------------------------------------

        private sealed class Viewport
        {
            private readonly WeaponSelection _selection;
            private readonly IWeaponScene _scene;
            private readonly ViewerOrbit _orbit;
            private readonly Image _image;
            private readonly Label _name;
            private readonly VisualElement _frame;

            private bool _dragging, _panning;
            private int _dragButton = -1;        // which button owns the active drag; -1 when idle
            private int _pointer = -1;
            private Vector2 _last;
            private readonly Func<string, string> _text;
            private Button _poseButton;
            private readonly ViewerPose _pose = new ViewerPose(UiLog.Verbose);

            internal Viewport(Func<string, string> text, WeaponSelection selection,
                IWeaponScene scene, ViewerSettings settings, VisualElement frame)
            {
                _selection = selection;
                _text = text;
                _scene = scene;
                _frame = frame;
                _orbit = new ViewerOrbit(settings, UiLog.Verbose);

                _image = new Image { name = "whipitup-viewport-image", scaleMode = ScaleMode.StretchToFill };
                _image.style.position = Position.Absolute;
                _image.style.left = 0; _image.style.top = 0; _image.style.right = 0; _image.style.bottom = 0;
                frame.Add(_image);

                _name = UiKit.Label("", UiKit.SectionSize, UiKit.Gold, title: true);
                _name.style.position = Position.Absolute;
                _name.style.left = 10; _name.style.top = 6;
                _name.pickingMode = PickingMode.Ignore;
                frame.Add(_name);

                var hint = UiKit.Label(text("whipitup_viewer_hint"), UiKit.SmallSize, UiKit.TextDim);
                hint.style.position = Position.Absolute;
                hint.style.left = 10; hint.style.bottom = 8;
                hint.pickingMode = PickingMode.Ignore;
                frame.Add(hint);

                //   [bolt / coiled]  [+] [−] [reset]
                var buttons = new VisualElement { name = "whipitup-viewport-buttons" };
                buttons.style.position = Position.Absolute;
                buttons.style.right = 6; buttons.style.bottom = 4;
                buttons.style.flexDirection = FlexDirection.Row;
                _poseButton = UiControls.Button(text(_pose.ButtonKey), TogglePose);
                buttons.Add(_poseButton);
                buttons.Add(UiControls.Button("+", () => Changed(_orbit.StepZoom(+1), "zoom in button")));
                buttons.Add(UiControls.Button("-", () => Changed(_orbit.StepZoom(-1), "zoom out button")));
                buttons.Add(UiControls.Button(text("whipitup_viewer_reset"), () => Changed(_orbit.Reset(), "reset button")));
                frame.Add(buttons);

                // MMB pans; LMB orbits. One capture per drag either way.
                _image.RegisterCallback<PointerDownEvent>(OnDown);
                _image.RegisterCallback<PointerMoveEvent>(OnMove);
                _image.RegisterCallback<PointerUpEvent>(OnUp);
                _image.RegisterCallback<PointerCaptureOutEvent>(_ => EndDrag("capture lost"));
                frame.RegisterCallback<WheelEvent>(OnWheel);
                frame.RegisterCallback<GeometryChangedEvent>(_ => OnResized(frame));
                frame.RegisterCallback<DetachFromPanelEvent>(_ => Dispose());
                _selection.Changed += ShowSelected;

                ShowSelected();   // covers a 3D scene with no geometry yet (no selection)
                UiLog.Verbose("WeaponViewportView: 3D viewport built (" + settings + ")");
            }

            private void ShowSelected()
            {
                WeaponInfo w = _selection.Current;
                _name.text = w == null ? "" : w.Name;
                // The toggle picks the pose model; the family decides whether that matters at all.
                string family = w == null ? null : w.Family;
                bool coiled = _pose.ShowsCoiled(family);
                bool shown = _scene.Show(w, coiled);
                _orbit.Reset();   // one item after another - always start from the same angle
                // Only families with a switch (whips, for now) get the button; others hide it.
                bool flip = ViewerPose.HasSwitch(family);
                _poseButton.style.display = flip ? DisplayStyle.Flex : DisplayStyle.None;
                UiLog.Verbose("WeaponViewportView: selected " + (w == null ? "no weapon" : w.ToString())
                    + ", pose " + (coiled ? "coiled" : "rest")
                    + " (switch " + (flip ? "shown, set to " + _pose : "hidden: " + family + " has none") + ")"
                    + ", model " + (shown ? "shown" : "NOT shown (see the WeaponViewerRig lines above)"));
                Draw("weapon changed");
            }

            // The second view of the same item, for comparing: the coil folded out, or back in.
            // The orbit and zoom stay - only the model under them changes.
            private void TogglePose()
            {
                WeaponInfo w = _selection.Current;
                string family = w == null ? null : w.Family;
                // Guard the client's own call too - the button is hidden on item-less families,
                // but the reason to bail is here, not in the visibility logic.
                if (!ViewerPose.HasSwitch(family))
                {
                    UiLog.Verbose("WeaponViewportView: pose button pressed on " + (w == null ? "no weapon" : w.ToString())
                        + ", which has no switch - ignored");
                    return;
                }
                bool flipped = _pose.Toggle();
                _poseButton.text = _text(_pose.ButtonKey);
                bool shown = _scene.Show(w, _pose.ShowsCoiled(family));
                UiLog.Verbose("WeaponViewportView: pose switch of " + (w == null ? "" : w.ToString())
                    + " -> " + _pose + " (flipped " + flipped + "), model "
                    + (shown ? "shown" : "NOT shown (see the WeaponViewerRig lines above)")
                    + ", view kept: yaw " + _orbit.Yaw.ToString("0.#", CultureInfo.InvariantCulture)
                    + ", pitch " + _orbit.Pitch.ToString("0.#", CultureInfo.InvariantCulture)
                    + ", zoom " + _orbit.Zoom.ToString("0.##", CultureInfo.InvariantCulture));
                Draw("pose changed");
            }
            // Only left and middle are taken. Right is DELIBERATELY ignored: Valheim grabs
            // the cursor on right-mouse, and a drag under that has no working release.
            private void OnDown(PointerDownEvent e)
            {
                if (e.button != 0 && e.button != 2) return;
                if (_dragging)    // second button while a drag is live
                {
                    UiLog.Verbose("WeaponViewportView: button " + e.button + " pressed during a "
                        + (_panning ? "pan" : "rotate") + " drag (button " + _dragButton + ") - ignored");
                    return;
                }

                _dragging = true;
                _panning = e.button == 2;
                _dragButton = e.button;
                _pointer = e.pointerId;
                _last = new Vector2(e.position.x, e.position.y);
                _image.CapturePointer(e.pointerId);
                e.StopPropagation();     // keep the press local to the viewport
                UiLog.Verbose("WeaponViewportView: " + (_panning ? "pan" : "rotate")
                    + " drag started at " + P(_last) + " (button " + e.button + ", pointer " + e.pointerId
                    + ", frame " + FrameHeightPx().ToString("0", CultureInfo.InvariantCulture) + " UI px high)");
            }

            private void OnMove(PointerMoveEvent e)
            {
                if (!_dragging || e.pointerId != _pointer) return;
                var now = new Vector2(e.position.x, e.position.y);
                Vector2 d = now - _last;
                _last = now;
                if (d.sqrMagnitude <= 0f) return;     // synthetic repeat of the same point
                bool ok = _panning ? _orbit.Pan(d.x, d.y, FrameHeightPx()) : _orbit.Drag(d.x, d.y);
                if (ok) Draw(null);                    // no log line per move
                e.StopPropagation();    // the panel floats: no parent page scroll / drag under the pointer
            }

            private void OnUp(PointerUpEvent e)
            {
                if (e.button != _dragButton || e.pointerId != _pointer) return;
                if (_image.HasPointerCapture(e.pointerId)) _image.ReleasePointer(e.pointerId);
                EndDrag("button " + e.button + " released");
                e.StopPropagation();
            }

            // Clears the drag state; called on release and on capture loss, whichever comes first.
            private void EndDrag(string why)
            {
                if (!_dragging) return;
                _dragging = false;
                _pointer = -1;
                UiLog.Verbose("WeaponViewportView: " + (_panning ? "pan" : "rotate") + " drag ended (" + why + "), view " + _orbit);
                _panning = false;
                _dragButton = -1;
            }

            // Frame height in UI points - the scale the pan speed is expressed in. Read from
            // the frame itself so the pan tracks whatever height the viewer tab was built with.
            private float FrameHeightPx() => _frame.contentRect.height;

            private void OnWheel(WheelEvent e)
            {
                bool changed = _orbit.Wheel(e.delta.y);
                Changed(changed, "wheel " + e.delta.y.ToString("0.##", CultureInfo.InvariantCulture));
                e.StopPropagation();   // no outside panel sees it - the page must not scroll
            }

            // Sizes the scene's texture to the frame in screen pixels and redraws.
            private void OnResized(VisualElement frame)
            {
                Rect rect = frame.contentRect;
                float ppp = PixelsPerPoint();
                int w = Mathf.RoundToInt(rect.width * ppp);
                int h = Mathf.RoundToInt(rect.height * ppp);
                if (w < 16 || h < 16)
                {
                    UiLog.Verbose("WeaponViewportView: frame " + rect.width + "x" + rect.height + " UI px is too small (hidden tab?), no texture");
                    return;
                }
                UiLog.Verbose("WeaponViewportView: frame " + rect.width.ToString("0", CultureInfo.InvariantCulture) + "x" + rect.height.ToString("0", CultureInfo.InvariantCulture)
                    + " UI px x " + ppp.ToString("0.###", CultureInfo.InvariantCulture) + " = " + w + "x" + h + " screen px");
                if (_scene.Resize(w, h)) _image.image = _scene.Texture;
                Draw("resized");
            }

            // UI-point-to-screen-pixel factor of THIS panel.
            private static float PixelsPerPoint()
            {
                PanelSettings settings = UiKit.Settings;
                if (settings == null || settings.scaleMode != PanelScaleMode.ScaleWithScreenSize
                    || settings.referenceResolution.y <= 0) return 1f;
                return Mathf.Clamp((settings.targetTexture != null ? settings.targetTexture.height : Screen.height)
                    / (float)settings.referenceResolution.y, 0.25f, 8f);
            }

            private void Changed(bool changed, string why)
            {
                if (changed) Draw(why);
                else UiLog.Verbose("WeaponViewportView: " + why + " - view unchanged (" + _orbit + ")");
            }

            private void Draw(string why)
            {
                bool drawn = _scene.Render(_orbit.Yaw, _orbit.Pitch, _orbit.Zoom, _orbit.PanX, _orbit.PanY, _orbit.PanZ);
                _image.MarkDirtyRepaint();
                if (why != null)
                    UiLog.Verbose("WeaponViewportView: drawn after " + why + " (" + _orbit + ")" + (drawn ? "" : " - scene did not render"));
            }

            private void Dispose()
            {
                _selection.Changed -= ShowSelected;
                _image.image = null;      // drop our reference first - never hand UI Toolkit a destroyed texture
                _scene.Dispose();
                UiLog.Verbose("WeaponViewportView: window closed, 3D scene disposed");
            }

            private static string P(Vector2 v)
            {
                return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0", CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
