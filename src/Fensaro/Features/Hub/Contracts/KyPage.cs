using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace FensaroCore.Features.Hub.Contracts
{
    /// <summary>
    /// One choice of a drop-down: the id the mod gets back, and the text the player sees.
    /// </summary>
    internal sealed class KyChoice
    {
        internal readonly string Id;
        internal readonly string Label;

        internal KyChoice(string id, string label)
        {
            Id = id ?? "";
            Label = label ?? Id;
        }
    }

    /// <summary>
    /// The content of one hub tab, built by the mod: sections of notes, values, choices and
    /// hosted elements, drawn by the hub window in the order they were added.
    /// </summary>
    internal sealed class KyPage
    {
        internal readonly List<KySection> Sections = new List<KySection>();

        /// <summary>
        /// What the page was built from, as the mod describes it. Two builds over the same data
        /// give the same State.
        /// </summary>
        internal string State = "";

        /// <summary>
        /// Adds a section; an empty title draws no heading.
        /// </summary>
        internal KySection Section(string title)
        {
            KySection s = new KySection(title);
            Sections.Add(s);
            return s;
        }

        public override string ToString()
        {
            return "KyPage(" + Sections.Count + " section(s), state '" + State + "')";
        }
    }

    /// <summary>
    /// One section of a page. Each call adds one line, in order.
    /// </summary>
    internal sealed class KySection
    {
        internal enum Kind { Choice, Hosted, Note, Columns, Value }

        internal sealed class Line
        {
            internal Kind Kind;
            internal string Label = "";
            internal string Text = "";
            internal string Extra = "";
            internal IList<KyChoice> Choices;
            internal Action<string> Picked;
            internal Func<VisualElement> Build;
        }

        internal readonly string Title;
        internal readonly List<Line> Lines = new List<Line>();

        internal KySection(string title)
        {
            Title = title ?? "";
        }

        /// <summary>
        /// A drop-down of choices with the current one shown; a pick calls back with its id.
        /// </summary>
        internal void Choice(string label, IList<KyChoice> choices, string current, Action<string> picked)
        {
            Lines.Add(new Line { Kind = Kind.Choice, Label = label, Text = current, Choices = choices, Picked = picked });
        }

        /// <summary>
        /// An element that the mod builds itself, made each time the page is drawn.
        /// </summary>
        internal void Hosted(Func<VisualElement> build)
        {
            Lines.Add(new Line { Kind = Kind.Hosted, Build = build });
        }

        internal void Note(string text)
        {
            Lines.Add(new Line { Kind = Kind.Note, Text = text });
        }

        /// <summary>
        /// Headers of the two value columns of the lines that follow.
        /// </summary>
        internal void Columns(string first, string second)
        {
            Lines.Add(new Line { Kind = Kind.Columns, Text = first, Extra = second });
        }

        /// <summary>
        /// A label with its value, and a second value for the second column (empty for none).
        /// </summary>
        internal void Value(string label, string value, string second)
        {
            Lines.Add(new Line { Kind = Kind.Value, Label = label, Text = value, Extra = second });
        }

        public override string ToString()
        {
            return "KySection('" + Title + "', " + Lines.Count + " line(s))";
        }
    }
}
