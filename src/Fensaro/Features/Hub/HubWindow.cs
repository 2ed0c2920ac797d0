/*
 * Runs the hub window as one static instance whose presence is _window: Tick, called each frame by
 * the plug-in, opens it on F6 and closes it on F6 or Escape. Open mounts the window under the UI
 * Toolkit root, takes the input lock and subscribes Redraw to KyHub.Changed, and Close undoes
 * those same steps. Redraw throws the whole body away and rebuilds it from KyHub: each mod's
 * heading with its tab buttons, then the chosen tab's page, built fresh from its factory. The
 * chosen tab lives in _mod and _tab, which outlive a close, so reopening shows the last tab again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaroCore.Common;
using FensaroCore.Features.Hub.Contracts;
using FensaroCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FensaroCore.Features.Hub
{
    /// <summary>
    /// The hub window: F6 opens and closes it, Escape closes it. It lists every mod's title with
    /// its tabs, and draws the chosen tab's page. A pick in a drop-down calls the page's callback
    /// and builds the page again from its factory. While it is open the player is held still.
    /// </summary>
    internal static class HubWindow
    {
        internal const KeyCode Key = KeyCode.F6;
        private const string LockName = "FensaroCore.Hub";

        private static VisualElement _window;
        private static UiScroll _body;
        /// <summary>
        /// The last chosen tab, by mod and id. Close does not reset these; Redraw keeps them only
        /// while a tab with that mod and id still exists.
        /// </summary>
        private static string _mod, _tab;

        internal static bool IsOpen { get { return _window != null; } }

        /// <summary>
        /// Call every frame: opens or closes the window on its keys.
        /// </summary>
        internal static bool Tick()
        {
            if (!IsOpen)
            {
                if (!ZInput.GetKeyDown(Key)) return false;
                // && binds tighter than ||, so chat focus, the console or the game menu each
                // blocks opening on its own, and that key press is dropped.
                if (Chat.instance != null && Chat.instance.HasFocus() || global::Console.IsVisible() || Menu.IsVisible())
                {
                    ModLog.Verbose("HubWindow: key pressed while chat / console / game menu is open - not opened");
                    return false;
                }
                Open();
                return IsOpen;
            }
            // The press that opened the window is handled by the branch above on its own frame, so
            // it never also reaches this close check.
            if (ZInput.GetKeyDown(Key) || ZInput.GetKeyDown(KeyCode.Escape)) Close("key");
            return IsOpen;
        }

        private static void Open()
        {
            VisualElement root = UiKit.Root;
            if (root == null) { ModLog.Warn("HubWindow: UI Toolkit is not available, the hub cannot open"); return; }
            _window = UiKit.Window("Fensaro", "F6 / Esc closes", () => Close("X"), out _body);
            root.Add(_window);
            UiInputLock.Hold(LockName);
            // Subscribed only while open, so tabs added or removed in the meantime redraw the
            // window at once.
            KyHub.Changed += Redraw;
            Redraw();
            ModLog.Verbose("HubWindow: opened with " + KyHub.Mods.Count() + " mod(s)");
        }

        internal static void Close(string why)
        {
            // Returns at once when already closed, so the shutdown call and repeated closes do
            // nothing more.
            if (_window == null) return;
            // Unsubscribed before the body is dropped, so no later Changed event redraws into a
            // window that is gone; Redraw's null check on _body guards the same case.
            KyHub.Changed -= Redraw;
            _window.RemoveFromHierarchy();
            _window = null;
            _body = null;
            UiInputLock.Release(LockName);
            ModLog.Verbose("HubWindow: closed (" + why + ")");
        }

        private static void Redraw()
        {
            if (_body == null) return;
            _body.Content.Clear();
            // The tab shown last stays chosen while it is there; else the first one.
            List<KyTab> all = KyHub.Mods.SelectMany(m => KyHub.TabsOf(m.Key)).ToList();
            // If the remembered tab has been removed, the first tab of the first mod is chosen
            // instead; with no tabs at all, chosen is null.
            KyTab chosen = all.FirstOrDefault(t => t.Mod == _mod && t.Id == _tab) ?? all.FirstOrDefault();
            foreach (KeyValuePair<string, string> mod in KyHub.Mods)
            {
                List<KyTab> tabs = KyHub.TabsOf(mod.Key);
                _body.Content.Add(UiKit.Label(mod.Value, UiKit.SectionSize, UiKit.Gold, true));
                _body.Content.Add(UiControls.Line(tabs.Select(t => (VisualElement)UiControls.Button(t.Title, () => Choose(t), t == chosen)).ToArray()));
            }
            if (chosen == null) { _body.Content.Add(UiControls.Note("No mod has a tab here.")); return; }
            // Stored before the build, so a page that throws stays chosen and shows its error note
            // again on the next redraw.
            _mod = chosen.Mod;
            _tab = chosen.Id;
            KyPage page;
            // The factory runs on every redraw, so the page reflects the mod's data as it is now.
            try { page = chosen.Build(); }
            catch (Exception e)
            {
                ModLog.Error("HubWindow: the page of " + chosen + " failed: " + e);
                _body.Content.Add(UiControls.Note("This page could not be built."));
                return;
            }
            Draw(page, chosen.Spacing);
            ModLog.Verbose("HubWindow: showing " + chosen + ", " + page);
        }

        private static void Choose(KyTab t)
        {
            _mod = t.Mod;
            _tab = t.Id;
            Redraw();
        }

        private static void Draw(KyPage page, int spacing)
        {
            foreach (KySection s in page.Sections)
            {
                if (s.Title.Length > 0) _body.Content.Add(UiControls.Heading(s.Title));
                foreach (KySection.Line l in s.Lines)
                {
                    VisualElement e = Element(l);
                    if (e != null) _body.Content.Add(e);
                }
                VisualElement gap = new VisualElement();
                // A spacer follows every section, the last one included; a spacing of 0 still adds
                // a zero-height element.
                gap.style.height = spacing;
                _body.Content.Add(gap);
            }
        }

        private static VisualElement Element(KySection.Line l)
        {
            switch (l.Kind)
            {
                case KySection.Kind.Choice:
                    List<string> ids = l.Choices.Select(c => c.Id).ToList();
                    Button field = UiControls.Dropdown(ids, l.Text, id => l.Choices.First(c => c.Id == id).Label, id =>
                    {
                        // The mod's callback runs first, then the page is rebuilt, so the
                        // drop-down shows the value the callback has just stored.
                        l.Picked(id);
                        Redraw();
                    });
                    field.userData = ids;
                    return UiControls.Row(l.Label, field);
                case KySection.Kind.Hosted:
                    // A failing hosted builder replaces only its own line with a note; the rest of
                    // the page still draws.
                    try { return l.Build(); }
                    catch (Exception e) { ModLog.Error("HubWindow: a hosted element failed: " + e); return UiControls.Note("This part could not be built."); }
                case KySection.Kind.Note:
                    return UiControls.Note(l.Text);
                case KySection.Kind.Columns:
                    return Cells("", l.Text, l.Extra, UiKit.GoldDim);
                default:
                    // Value lines land here, as would any kind not matched above.
                    return Cells(l.Label, l.Text, l.Extra, UiKit.Text);
            }
        }

        // A label and two value cells side by side.
        private static VisualElement Cells(string label, string first, string second, Color color)
        {
            Label name = UiKit.Label(label, UiKit.FontSize, UiKit.TextDim);
            // Fixed widths line the cells up from line to line, so each value sits under its
            // Columns header.
            name.style.width = 260;
            Label value = UiKit.Label(first, UiKit.FontSize, color);
            value.style.width = 200;
            return UiControls.Line(name, value, UiKit.Label(second, UiKit.FontSize, color));
        }
    }
}
