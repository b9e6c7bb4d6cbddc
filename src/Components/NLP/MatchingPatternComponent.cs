/*
 * Shows and edits a named set of pattern groups held in an observable list. A deferred component
 * rebuilds the markup whenever that list changes. In edit mode the header has a name box and add,
 * delete and clone buttons. Add appends to the list directly, while delete and clone are passed to
 * callbacks supplied by the owner. Each group renders with this component as its parent, and
 * ToPrototype and Clone turn the groups into a prototype or a deep copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using Mosaik.Components.NLP;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Components.NLP
{
    public class MatchingPatternComponent : IPatternParent, IPattern, IComponent
    {
        private readonly ObservableList<PatternGroup> _patterns;
        private string _name;
        private readonly IDefer _defered;
        private readonly bool _allowEdit;
        private readonly System.Action<IPattern, IPatternParent> _onEditClick;
        private readonly System.Action<IPattern, IPatternParent> _onDeleteClick;
        private readonly System.Action<MatchingPatternComponent> _onCloneClick;
        private readonly IPatternParent Parent;

        public MatchingPatternComponent(
            string name,
            PatternGroup[] patterns,
            bool allowEdit,
            System.Action<IPattern, IPatternParent> onEditClick,
            System.Action<IPattern, IPatternParent> onDeleteClick,
            System.Action<MatchingPatternComponent> onCloneClick,
            IPatternParent parent)
        {
            _name = name;
            // A null array becomes an empty list, so IsEmpty, ToPrototype and Clone need no null
            // checks.
            _patterns = new ObservableList<PatternGroup>(false, patterns ?? System.Array.Empty<PatternGroup>());
            // Deferring on the observable list re-runs RenderPatterns with the current items after
            // each change to it, such as Add, Remove or the add button.
            _defered = UI.Defer(_patterns, p => RenderPatterns(p));
            _allowEdit = allowEdit;
            _onEditClick = onEditClick;
            _onDeleteClick = onDeleteClick;
            _onCloneClick = onCloneClick;
            Parent = parent;
        }

        /// <summary>
        /// Builds a fresh container each time: first a header with the name (editable or plain),
        /// then one wrapped element per group in list order.
        /// </summary>
        private async Task<IComponent> RenderPatterns(IReadOnlyList<PatternGroup> patterns)
        {
            var container = UI.Div(UI._("pattern-groups"));
            UI.ClearChildren(container);
            if (this._allowEdit)
            {
                var tb = UI.TextBox(UI._(value: _name, placeholder: TNT.T.t("pattern name")));
                // Only the field is updated; the name is not observable, so typing does not
                // trigger a redraw that would rebuild this text box.
                tb.oninput = e =>
                {
                    this._name = tb.value;
                };
                container.appendChild(UI.Div(UI._("pr-4"),
                    UI.Span(UI._("d-inline-flex text-nowrap align-items-center"),
                        UI.Span(UI._("pr-2 text-primary font-weight-bold text-uppercase", text: TNT.T.t("Pattern Group: "))),
                        tb,
                        UI.Button(UI._("btn btn-link", init: el => el.onclick = e =>
                        {
                            UI.StopEvent(e);
                            // Appending to the observable list triggers the deferred re-render,
                            // which then shows the new empty group.
                            _patterns.Add(new PatternGroup());
                        }), UI.I(UI._("fal fa-plus"))),
                        UI.Button(UI._("btn btn-link text-warning", init: el => el.onclick = e =>
                        {
                            UI.StopEvent(e);
                            // Removal is left to the owner, which receives this component and its
                            // parent.
                            _onDeleteClick(this, Parent);
                        }), UI.I(UI._("fal fa-trash-alt"))),
                        UI.Button(UI._("btn btn-link", init: el => el.onclick = e =>
                        {
                            UI.StopEvent(e);
                            _onCloneClick(this);
                        }), UI.I(UI._("fal fa-clone")))
                    )));
            }
            else
            {
                container.appendChild(UI.Div(UI._(text: _name)));
            }

            foreach (var pattern in patterns)
            {
                // Passing this as parent lets each group's edit and delete actions be addressed to
                // this component.
                var element = pattern.Render(_allowEdit, _onEditClick, _onDeleteClick, this);
                container.appendChild(UI.Div(UI._("pattern-group-container"), element));
            }
            return UI.Raw(container);
        }

        public void Add(IPattern pattern)
        {
            // Only PatternGroup instances are expected here; the cast is not checked first.
            _patterns.Add((PatternGroup)pattern);
        }

        public void Remove(IPattern pattern)
        {
            _patterns.Remove((PatternGroup)pattern);
        }

        public bool IsEmpty()
        {
            // True when there are no groups, or when every group reports itself empty.
            return _patterns.Count == 0 || _patterns.All(p => p.IsEmpty());
        }

        public HTMLElement Render()
        {
            return _defered.Render();
        }

        public MatchingPatternPrototype ToPrototype()
        {
            // Each group becomes an array of its patterns; for example, two groups with 3 and 1
            // patterns give a list of two arrays of lengths 3 and 1.
            return new MatchingPatternPrototype
            {
                Name = _name,
                Patterns = _patterns.Select(p => p.Patterns.ToArray()).ToList()
            };
        }

        public MatchingPatternComponent Clone()
        {
            // Groups are cloned one by one so that edits to the copy leave this list untouched;
            // edit mode, callbacks and parent are shared.
            return new MatchingPatternComponent(
                _name,
                _patterns.Value.Select(p => p.Clone()).ToArray(),
                _allowEdit,
                _onEditClick,
                _onDeleteClick,
                _onCloneClick,
                Parent);
        }
    }
}
