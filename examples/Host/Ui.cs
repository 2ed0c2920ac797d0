// The host example's pointer and keyboard on the UI (README: "The host example"): the UI tree as
// text, and clicks, picks, drags and wheel turns delivered to named elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    /// <summary>
    /// Turns the UI of every live document into text and delivers synthetic pointer and wheel
    /// events to the elements it finds.
    /// </summary>
    internal static class Ui
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Queried anew on each use, so documents created by the last command are found.
        /// </summary>
        private static IEnumerable<UIDocument> Documents => UnityEngine.Object.FindObjectsOfType<UIDocument>();

        /// <summary>Lays every document out (geometry events go to what changed).</summary>
        internal static void Layout()
        {
            foreach (UIDocument d in Documents) d.panel.Layout();
        }

        internal static bool Shown(VisualElement e)
        {
            // An element counts as shown only when it and every ancestor are visible.
            for (VisualElement p = e; p != null; p = p.parent) if (!p.visible) return false;
            return true;
        }

        /// <summary>
        /// Each document's root and all its descendants, in tree order, with hidden ones dropped.
        /// </summary>
        private static IEnumerable<VisualElement> All() => Documents.SelectMany(d => new[] { d.rootVisualElement }.Concat(d.rootVisualElement.Descendants())).Where(Shown);

        internal static void Print()
        {
            bool any = false;
            foreach (UIDocument d in Documents)
                foreach (VisualElement c in d.rootVisualElement.Children()) { Print(c, "  "); any = true; }
            if (!any) System.Console.WriteLine("ui: nothing on screen");
        }

        private static void Print(VisualElement e, string indent)
        {
            if (!Shown(e)) return;
            string text = Text(e);
            // Elements with an empty name, or with a generated scroll name, count as unnamed.
            bool named = e.name.Length > 0 && !e.name.StartsWith("fensaro-scroll");
            // Unnamed elements without text print no line of their own, but their children still
            // print at the same indent.
            if (named || text != null)
            {
                string size = named ? " (" + e.layout.width.ToString("0", Inv) + "x" + e.layout.height.ToString("0", Inv) + ")" : "";
                System.Console.WriteLine(indent + e.GetType().Name + (named ? " #" + e.name : "") + (text != null ? " \"" + text + "\"" : "") + size);
                indent += "  ";
            }
            foreach (VisualElement c in e.Children()) Print(c, indent);
        }

        /// <summary>
        /// A TextField gives its value even when that is empty. Other text elements count only when
        /// their text is non-empty. Anything else gives null.
        /// </summary>
        private static string Text(VisualElement e) => e is TextField f ? f.value : e is TextElement t && t.text.Length > 0 ? t.text : null;

        private static VisualElement Find(string nameOrText)
        {
            // The lookup order is: element name, then button text, then any element's text, each a
            // separate pass over the shown elements.
            VisualElement e = All().FirstOrDefault(x => x.name == nameOrText)
                ?? All().OfType<Button>().FirstOrDefault(x => x.text == nameOrText)
                ?? All().FirstOrDefault(x => Text(x) == nameOrText);
            if (e == null) throw new InvalidOperationException("no element '" + nameOrText + "' on screen");
            return e;
        }

        private static Vector3 Centre(VisualElement e) { Rect r = e.worldBound; return new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f); }

        private static void Pointer<T>(VisualElement e, Vector3 at, int button) where T : PointerEventBase<T>, new()
        {
            // When the panel's Capturing(1) returns an element, the event goes there instead, as a
            // captured pointer would.
            VisualElement to = e.panel != null ? e.panel.Capturing(1) ?? e : e;
            Rect r = to.worldBound;
            // localPosition is relative to the receiver's top-left corner: a point at (110, 50) on
            // an element at (100, 40) gives (10, 10).
            to.SendEvent(new T { button = button, pointerId = 1, position = at, localPosition = new Vector3(at.x - r.x, at.y - r.y, 0f) });
        }

        internal static void Click(string nameOrText)
        {
            VisualElement e = Find(nameOrText);
            Pointer<PointerDownEvent>(e, Centre(e), 0);
            Pointer<PointerUpEvent>(e, Centre(e), 0);
            System.Console.WriteLine("click: " + e.GetType().Name + " '" + nameOrText + "'");
        }

        /// <summary>Opens the drop-down of the row with that label and picks the choice of that id.</summary>
        internal static void Pick(string label, string id)
        {
            // A row is an element with a Label of that text and a Button whose userData is the
            // list of choice ids.
            VisualElement row = All().FirstOrDefault(r => r.Children().OfType<Label>().Any(l => l.text == label) && r.Children().OfType<Button>().Any(b => b.userData is IList<string>));
            if (row == null) throw new InvalidOperationException("no choice '" + label + "' on screen");
            Button field = row.Children().OfType<Button>().First(b => b.userData is IList<string>);
            // The id's position in that list selects which label to press in the opened list.
            int index = ((IList<string>)field.userData).IndexOf(id);
            if (index < 0) throw new InvalidOperationException("'" + label + "' has no choice '" + id + "'");
            Pointer<PointerDownEvent>(field, Centre(field), 0);
            Pointer<PointerUpEvent>(field, Centre(field), 0);
            // Laid out after the press, so the opened list is in the tree with geometry before it
            // is searched.
            Layout();
            // The last shown list of that name is the most recent one in tree order.
            VisualElement list = All().Last(x => x.name == "fensaro-dropdown");
            Label item = list.Descendants().OfType<Label>().ElementAt(index);
            // Only a pointer-down is sent to the chosen label.
            Pointer<PointerDownEvent>(item, Centre(item), 0);
            System.Console.WriteLine("pick: " + label + " = '" + item.text + "'");
        }

        internal static void Drag(string name, float dx, float dy, int button)
        {
            VisualElement e = Find(name);
            // The pointer goes down at the centre, then moves and lifts at the centre plus (dx,
            // dy).
            Vector3 from = Centre(e), to = from + new Vector3(dx, dy, 0f);
            Pointer<PointerDownEvent>(e, from, button);
            Pointer<PointerMoveEvent>(e, to, button);
            Pointer<PointerUpEvent>(e, to, button);
            System.Console.WriteLine("drag: " + name + " by (" + dx.ToString(Inv) + ", " + dy.ToString(Inv) + ") with button " + button);
        }

        /// <summary>Wheel notches over an element, or over the game "world" (positive = away from you); the game reads the wheel too.</summary>
        internal static void Wheel(string name, float notches)
        {
            // Positive notches become a negative y delta on the element. The "world" name skips
            // the element, and the game always gets the unsigned notches.
            if (name != "world") Find(name).SendEvent(new WheelEvent { delta = new Vector3(0f, -notches, 0f) });
            ZInput.SimulateWheel(notches);
            System.Console.WriteLine("wheel: " + name + " " + notches.ToString(Inv) + " notch(es)");
        }
    }
}
