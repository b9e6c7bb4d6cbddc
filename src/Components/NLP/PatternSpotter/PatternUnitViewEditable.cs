/*
 * Builds an editable, recursive view of a PatternUnit rule tree, where Render is the entry point
 * and picks a layout from the unit's mode. And/Or units show their two sides side by side, each
 * drawn by a recursive call to Render, with the mode button between them. Other units show a top
 * row of copy, mode and delete buttons, the rule selectors for each flag set in Type, and toggle
 * buttons for multiple, optional and case sensitivity. Each edit made here works on a clone and
 * hands the new unit to onEdit; a child's callbacks are wrapped so that its change is written into
 * a clone of its parent. One clipboard observable is passed down through every level.
 */
using System;
using Mosaik.Core;
using Mosaik.Schema.NLP;
using Tesserae;
using TNT;
using H5;
using H5.Core;

namespace Mosaik.Components.NLP.PatternSpotter
{
    public static class PatternUnitViewEditable
    {
        /// <summary>
        /// Returns a row holding the mode button, which opens a context menu to change the mode.
        /// For Multiple units it adds a box for MaxMatches, for Single units a fixed-width spacer,
        /// and for any other mode an empty element.
        /// </summary>
        private static IComponent SwitchModeButton(PatternUnit patternUnit, Action<PatternUnit> onEdit)
        {
            // Short label for the button face; a mode without a case here falls back to its enum
            // name.
            string GetModeLabel(PatternMatchingMode mode)
            {
                string label = "";
                switch (mode)
                {
                    case PatternMatchingMode.Not:
                        label = "!";
                        break;
                    case PatternMatchingMode.Single:
                        label = T.t("Single");
                        break;
                    case PatternMatchingMode.Multiple:
                        label = T.t("Multi");
                        break;
                    case PatternMatchingMode.And:
                        label = "&";
                        break;
                    case PatternMatchingMode.Or:
                        label = "|";
                        break;
                    default:
                        label = mode.ToString();
                        break;
                }
                return label;
            }
            
            // Tooltip text matching GetModeLabel case for case, with the same enum-name fallback.
            string GetModeTooltip(PatternMatchingMode mode)
            {
                string tooltip = "";
                switch (mode)
                {
                    case PatternMatchingMode.Not:
                        tooltip = T.t("A token should not match this rules");
                        break;
                    case PatternMatchingMode.Single:
                        tooltip = T.t("Matches and consume a single token");
                        break;
                    case PatternMatchingMode.Multiple:
                        tooltip = T.t("Matches at least one token, and consume as many tokens as possible");
                        break;
                    case PatternMatchingMode.And:
                        tooltip = T.t("Must matches both rules");
                        break;
                    case PatternMatchingMode.Or:
                        tooltip = T.t("Must match either rules");
                        break;
                    default:
                        tooltip = mode.ToString();
                        break;
                }
                return tooltip;
            }

            // UI.Var hands the created button out as btnMode, so the menu built in the click
            // handler can anchor itself to it with ShowFor.
            Button modeButton = UI.Var(
                       UI.Button(GetModeLabel(patternUnit.Mode)).Tooltip(GetModeTooltip(patternUnit.Mode))
                       .NoMargin().NoPadding()
                       .Background("var(--tss-default-background-color)") //Don't change button background-color
                       .Compact().NoMinSize(),
                       out Button btnMode
                   )
                   .AlignCenter()
                   .OnClick((s, e) =>
                   {
                       ContextMenu cm = UI.ContextMenu();
                       cm.Items(
                           UI.ContextMenuItem(T.t("Single")).OnClick((s2, e2) =>
                           {
                               // A boolean unit that has a left side collapses to a copy of that
                               // left side, and the right side is dropped. For example, And(A, B)
                               // becomes A in Single mode with no children. A boolean unit whose
                               // left side is null takes the else branch instead.
                               PatternUnit clone = patternUnit.Clone();
                               if (clone.LeftSide != null && (clone.Mode == PatternMatchingMode.And || clone.Mode == PatternMatchingMode.Or))
                               {
                                   clone = clone.LeftSide.Clone();
                                   clone.Mode = PatternMatchingMode.Single;
                                   clone.LeftSide = null;
                                   clone.RightSide = null;
                               }
                               else
                               {
                                   // Non-boolean units keep their own rules; only the mode
                                   // changes, and any child links are cleared.
                                   clone.Mode = PatternMatchingMode.Single;
                                   clone.LeftSide = null;
                                   clone.RightSide = null;
                               }
                               onEdit(clone);
                           }),
                           UI.ContextMenuItem("").Divider(),
                           UI.ContextMenuItem(T.t("Boolean Rules")).Header(),
                           UI.ContextMenuItem(T.t("And (&)")).OnClick((s2, e2) =>
                           {
                               PatternUnit clone = patternUnit.Clone();
                               // An existing And or Or unit only flips its operator, so both sides
                               // are kept.
                               if (clone.Mode == PatternMatchingMode.And || clone.Mode == PatternMatchingMode.Or)
                               {
                                   clone.Mode = PatternMatchingMode.And;
                               }
                               else
                               {
                                   // Any other unit is wrapped: a copy of it becomes the left side
                                   // of a new And, and a fresh empty PatternUnit becomes the right
                                   // side. Render later shows that right side as an empty editable
                                   // unit.
                                   clone = new PatternUnit()
                                   {
                                        Mode = PatternMatchingMode.And,
                                        LeftSide = clone.Clone(),
                                        RightSide = new PatternUnit()
                                   };
                               }
                               onEdit(clone);
                           }),
                           UI.ContextMenuItem(T.t("Or (|)")).OnClick((s2, e2) =>
                           {
                               PatternUnit clone = patternUnit.Clone();
                               // Same flip-or-wrap rule as the And item, producing Or instead.
                               if (clone.Mode == PatternMatchingMode.And || clone.Mode == PatternMatchingMode.Or)
                               {
                                   clone.Mode = PatternMatchingMode.Or;
                               }
                               else
                               {
                                   clone = new PatternUnit()
                                   {
                                        Mode = PatternMatchingMode.Or,
                                        LeftSide = clone.Clone(),
                                        RightSide = new PatternUnit()
                                   };
                               }
                               onEdit(clone);
                           }),
                           UI.ContextMenuItem(T.t("Not (!)")).OnClick((s2, e2) =>
                           {
                               PatternUnit clone = patternUnit.Clone();
                               // Mirrors the Single item: a boolean unit with a left side
                               // collapses to that side, now in Not mode, and the right side is
                               // discarded.
                               if (clone.LeftSide != null && (clone.Mode == PatternMatchingMode.And || clone.Mode == PatternMatchingMode.Or))
                               {
                                   clone = clone.LeftSide.Clone();
                                   clone.Mode = PatternMatchingMode.Not;
                                   clone.LeftSide = null;
                                   clone.RightSide = null;
                               }
                               else
                               {
                                   clone.Mode = PatternMatchingMode.Not;
                                   clone.LeftSide = null; 
                                   clone.RightSide = null;
                               }
                               onEdit(clone);
                           })
                       ).ShowFor(btnMode);
                   });

            // The mode button is used either in the top row of a single unit or between the two
            // sides of a boolean unit, depending on Render's choice.
            return UI.HStack().Children(
                modeButton,
                UI.If(patternUnit.Mode == PatternMatchingMode.Multiple,
                    UI.TextBox(patternUnit.MaxMatches.ToString())
                    .Validation( Validation.NonZeroPositiveInteger )
                    .Width(50.px())
                    .Height(32.px())
                    .OnChange( (s, e) => {
                        // Only text that parses as an int yields an edit; any other text is
                        // ignored here, and the Validation call shows the error state.
                        if (int.TryParse(s.Text, out var maxMatches))
                        {
                            var clone = patternUnit.Clone();
                            clone.MaxMatches = maxMatches;
                            onEdit(clone);
                        }
                    })
                ),
                UI.If(patternUnit.Mode == PatternMatchingMode.Single, 
                    UI.Raw()
                        .Width(45.px())
                        .Height(32.px()),
                    UI.Raw()
                )
            );
        }

        /// <summary>
        /// Renders both sides of an And/Or unit through Render, so nested boolean units recurse to
        /// any depth.
        /// </summary>
        private static IComponent RenderBooleanPatternUnit(PatternUnit patternUnit, IComponent switchModeBtn, Action<PatternUnit> onEdit, SettableObservable<PatternUnit> patternUnitClipboard)
        {
            // When the left child reports an edit, that new unit replaces LeftSide on a clone of
            // this parent, and the clone goes up through this parent's onEdit. The change
            // therefore bubbles up one level at a time to the root caller.
            var left = Render(patternUnit.LeftSide, (pNew) => {
                var clone = patternUnit.Clone();
                clone.LeftSide = pNew;
                onEdit(clone);
            }, () => {
                var clone = patternUnit.Clone();
                clone.LeftSide = null;
                onEdit(clone);
            }, patternUnitClipboard);

            // Same wiring as the left side, writing into RightSide.
            var right = Render(patternUnit.RightSide, (pNew) => {
                var clone = patternUnit.Clone();
                clone.RightSide = pNew;
                onEdit(clone);
            }, () => {
                var clone = patternUnit.Clone();
                clone.RightSide = null;
                onEdit(clone);
            }, patternUnitClipboard);

            // Lays out the left side, then the operator button, then the right side, with top
            // padding on both sides.
            return UI.HStack().Children(left.PT(8), switchModeBtn, right.PT(8));
        }

        /// <summary>
        /// Builds the top row of a non-boolean unit: the clipboard button, the shared mode button
        /// and a delete button.
        /// </summary>
        private static IComponent RenderTopButtons(PatternUnit patternUnit, IComponent switchModeBtn, Action onDelete, SettableObservable<PatternUnit> patternUnitClipboard)
        {
            Stack topButtons = UI.HStack().JustifyContent(ItemJustify.Start);
            // UI.Defer rebuilds the copy button each time the clipboard observable changes, so its
            // icon and colour always reflect whether something is held.
            topButtons.Add(UI.Defer(patternUnitClipboard, async (updatedPatternUnitClipboard) => {
                return UI.Button("")
                    .Width(50.px())
                    .Tooltip(T.t("Copy Pattern Unit"))
                    .Compact().NoMinSize()
                    .NoPadding().NoMargin()
                    .SetIcon(updatedPatternUnitClipboard == null ? UIcons.ClipboardCheck : UIcons.ClipboardList, 
                        updatedPatternUnitClipboard == null ? "var(--tss-secondary-foreground-color)" : "var(--tss-danger-background-color)", TextSize.Small)
                    .OnClick((s, e) => {
                        // When the clipboard is empty, a click stores this unit instance itself
                        // rather than a clone; when anything is held, a click clears it, whichever
                        // unit it came from.
                        patternUnitClipboard.Value = updatedPatternUnitClipboard == null ? patternUnit : null;
                    });
            }));

            topButtons.Add(switchModeBtn);

            // The delete button only calls onDelete; the caller decides what removal means, for
            // example nulling a side in RenderBooleanPatternUnit.
            topButtons.Add(UI.Button("")
                .Width(50.px())
                .Compact().NoMinSize()
                .NoPadding().NoMargin()
                .SetIcon(UIcons.Times, "var(--tss-danger-background-color)", TextSize.Small)
                .OnClick((s, e) => onDelete()));
            return topButtons;
        }

        /// <summary>
        /// Builds the body of a non-boolean unit: a growing column of rule selectors on the left
        /// and a column of toggle buttons on the right.
        /// </summary>
        private static IComponent RenderSinglePatternUnit(PatternUnit patternUnit, Action<PatternUnit> onEdit)
        {
            Stack sideButtons = UI.Stack().Vertical().MinHeight(100.percent());
            Stack rules = UI.Stack().Vertical().MinHeight(100.percent()).Grow(1);
            var btnMultiple = UI.Button("").Width(50.px())
                    .Tooltip(T.t("Match Multiple"))
                    .Compact().NoMinSize()
                    .NoPadding().NoMargin()
                    .SetIcon(UIcons.Asterisk, patternUnit.Mode == PatternMatchingMode.Single? 
                        "var(--tss-secondary-foreground-color)":"var(--tss-primary-background-color)", 
                        TextSize.Small)
                    .OnClick((s, e) => {
                        // Toggles between Single and Multiple; any mode other than Single, such as
                        // Not, becomes Single on click.
                        var p = patternUnit.Clone();
                        if (p.Mode == PatternMatchingMode.Single)
                            p.Mode = PatternMatchingMode.Multiple;
                        else
                            p.Mode = PatternMatchingMode.Single;
                        onEdit(p);
                    });
            sideButtons.Add(btnMultiple);

            sideButtons.Add(UI.Button("").Width(50.px())
                    .Tooltip(T.t("Optional"))
                    .Compact().NoMinSize()
                    .NoPadding().NoMargin()
                    .SetIcon(UIcons.Typo, patternUnit.Optional? 
                        "var(--tss-primary-background-color)" : "var(--tss-secondary-foreground-color)", 
                        TextSize.Small)
                    .OnClick((s, e) => {
                        var p = patternUnit.Clone();
                        // Optional and CaseSensitive are plain booleans that are flipped on a
                        // clone and passed to onEdit.
                        p.Optional = !p.Optional;
                        onEdit(p);
                    }));

            sideButtons.Add(UI.Button("").Width(50.px())
                    .Tooltip(T.t("Case Sensitive"))
                    .Compact().NoMinSize()
                    .NoPadding().NoMargin()
                    .SetIcon(UIcons.ClosedCaptioning, patternUnit.CaseSensitive? 
                        "var(--tss-primary-background-color)" : "var(--tss-secondary-foreground-color)", 
                        TextSize.Small)
                    .OnClick((s, e) => {
                        var p = patternUnit.Clone();
                        p.CaseSensitive = !p.CaseSensitive;
                        onEdit(p);
                    }));

            // Type is a flags value, so one unit can carry several rule kinds; each flag that is
            // set adds one selector row, in the fixed order of these checks.
            if (patternUnit.Type.HasFlag(PatternUnitType.Word))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Word, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Lemma))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Lemma, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Pos))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Pos, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Shape))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Shape, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Prefix))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Prefix, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Suffix))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Suffix, patternUnit, onEdit));

            if(patternUnit.Type.HasFlag(PatternUnitType.Option))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Option, patternUnit, onEdit));
            
            if (patternUnit.Type.HasFlag(PatternUnitType.Gender))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Gender, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Number))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Number, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Person))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Person, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Tense))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Tense, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Tokenizer))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Tokenizer, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Category))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Category, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Animacy))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Animacy, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Case))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Case, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Definiteness))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Definiteness, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Degree))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Degree, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Foreign))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Foreign, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.NumberType))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.NumberType, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.PronType))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.PronType, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Voice))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Voice, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Mood))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Mood, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.VerbForm))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.VerbForm, patternUnit, onEdit));

            if (patternUnit.Type.HasFlag(PatternUnitType.Aspect))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Aspect, patternUnit, onEdit));

            // The other kinds of the add-rule menu, in its order.
            foreach (var type in new[] { PatternUnitType.ContainsChars, PatternUnitType.HasPartOfSpeech, PatternUnitType.Set, PatternUnitType.HasEntity, PatternUnitType.IsNotEntity, PatternUnitType.HasLength,
                PatternUnitType.IsDigit, PatternUnitType.IsNumeric, PatternUnitType.HasNumeric, PatternUnitType.IsAlpha, PatternUnitType.IsLetterOrDigit, PatternUnitType.IsEmoji, PatternUnitType.IsPunctuation,
                PatternUnitType.IsLowerCase, PatternUnitType.IsUpperCase, PatternUnitType.IsTitleCase, PatternUnitType.LikeURL, PatternUnitType.LikeEmail, PatternUnitType.IsOpeningParenthesis, PatternUnitType.IsClosingParenthesis })
                if (patternUnit.Type.HasFlag(type))
                    rules.Add(PatternSelectorComponent.Render(type, patternUnit, onEdit));

            // Any is checked last, so its selector always appears below every other rule row.
            if(patternUnit.Type.HasFlag(PatternUnitType.Any))
                rules.Add(PatternSelectorComponent.Render(PatternUnitType.Any, patternUnit, onEdit));

            // A growing spacer with 1px height takes the free vertical space, which pushes the
            // add-rule selector to the bottom of the column.
            rules.Add(UI.Raw().Grow(1).Height(1.px()));

            // The selector for adding a rule receives the same unit and onEdit, so a new rule kind
            // arrives as a single edit.
            rules.Add(PatternSelectorComponent.AddRuleSelector(patternUnit, onEdit));

            return UI.HStack().HS().Children(rules, sideButtons);
        }

        /// <summary>
        /// Public entry point, also called recursively for the sides of boolean units. onEdit
        /// receives a replacement unit, onDelete is used only by the delete button of non-boolean
        /// units, and the clipboard is shared across the whole tree.
        /// </summary>
        public static IComponent Render(PatternUnit patternUnit, Action<PatternUnit> onEdit, Action onDelete, SettableObservable<PatternUnit> patternUnitClipboard)
        {
            // A null unit is replaced by an empty PatternUnit, which lets a parent render a
            // deleted or unset side.
            patternUnit = patternUnit ?? new PatternUnit();
            Stack topContainer = UI.Stack().Vertical();
            // The mode button is built once here and then placed either between the two sides or
            // in the top button row.
            IComponent switchModeBtn = SwitchModeButton(patternUnit, onEdit);

            // And/Or units get only the bordered side-by-side view, with no top row, so they have
            // no copy or delete buttons of their own.
            if (patternUnit.Mode == PatternMatchingMode.And || patternUnit.Mode == PatternMatchingMode.Or)
            {
                // Render() exposes the underlying element so that border and padding can be set
                // directly on its style.
                topContainer.Render().style.border = "1px solid var(--tss-dark-border-color)";
                topContainer.Render().style.padding = "3px";
                topContainer.Add(RenderBooleanPatternUnit(patternUnit, switchModeBtn, onEdit, patternUnitClipboard).P(4));
                return topContainer;
            }
            // For non-boolean units the top buttons come first, followed by the rules and toggles
            // body.
            topContainer.Add(RenderTopButtons(patternUnit, switchModeBtn, onDelete, patternUnitClipboard));
            topContainer.Add(RenderSinglePatternUnit(patternUnit, onEdit));
            topContainer.Render().style.border = "1px solid var(--tss-dark-border-color)";
            topContainer.Render().style.padding = "3px";
            return topContainer;
        }
    }
}
