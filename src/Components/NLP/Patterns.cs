using System;
using System.Collections.Generic;
using System.Linq;
using Tesserae;
using static Tesserae.UI;
using HTMLElement = H5.Core.dom.HTMLElement;

namespace Mosaik.Components.NLP
{
    /// <summary>
    /// One element of a matching pattern: a group of patterns, or a pattern that can be rendered and
    /// tested for emptiness.
    /// </summary>
    public interface IPattern
    {
        bool IsEmpty();
    }

    /// <summary>
    /// Something that holds patterns and can take new ones or drop them.
    /// </summary>
    public interface IPatternParent
    {
        void Add(IPattern pattern);
        void Remove(IPattern pattern);
    }

    /// <summary>
    /// A sequence of patterns that must match one after the other.
    /// </summary>
    public class PatternGroup : IPattern, IPatternParent
    {
        public PatternGroup()
        {
            Patterns = new ObservableList<IPattern>();
        }

        public PatternGroup(IEnumerable<IPattern> patterns)
        {
            Patterns = new ObservableList<IPattern>(patterns ?? Enumerable.Empty<IPattern>());
        }

        public ObservableList<IPattern> Patterns { get; }

        public void Add(IPattern pattern) => Patterns.Add(pattern);

        public void Remove(IPattern pattern) => Patterns.Remove(pattern);

        public bool IsEmpty() => Patterns.Count == 0 || Patterns.All(p => p.IsEmpty());

        public PatternGroup Clone() => new PatternGroup(Patterns.ToArray());

        public HTMLElement Render(bool allowEdit, Action<IPattern, IPatternParent> onEditClick, Action<IPattern, IPatternParent> onDeleteClick, IPatternParent parent)
        {
            var stack = HStack().WS();

            foreach (var pattern in Patterns.ToArray())
            {
                var item = HStack().Children(TextBlock(pattern.ToString()));

                if (allowEdit)
                {
                    var local = pattern;
                    item.Add(Button("").SetIcon(UIcons.Edit).OnClick(() => onEditClick?.Invoke(local, this)));
                    item.Add(Button("").SetIcon(UIcons.Trash).OnClick(() => onDeleteClick?.Invoke(local, this)));
                }

                stack.Add(item);
            }

            if (allowEdit)
            {
                stack.Add(Button("").SetIcon(UIcons.Trash).OnClick(() => parent?.Remove(this)));
            }

            return stack.Render();
        }
    }

    /// <summary>
    /// The serialisable form of a matching pattern: its name and one array of patterns per group.
    /// </summary>
    public class MatchingPatternPrototype
    {
        public string Name { get; set; }
        public List<IPattern[]> Patterns { get; set; }
    }
}
