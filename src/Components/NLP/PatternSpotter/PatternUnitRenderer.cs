/*
 * Builds a read-only Tesserae view of a pattern unit tree by recursing through Render. A unit in
 * Or or And mode is drawn as its left side, the mode name and its right side in one horizontal
 * row, and each side is rendered by the same method. Any other unit is a leaf, and its Type is
 * read as a set of bit flags. Each flag that is set adds one view-only row from
 * PatternSelectorComponent.RenderViewOnly, and those rows are stacked vertically inside a
 * horizontal root.
 */
using H5;
using Tesserae;
using Mosaik.Schema.NLP;

namespace Mosaik.Components.NLP.PatternSpotter
{
    public static class PatternUnitRenderer
    {
        /// <summary>
        /// Always returns a new root stack and never returns null. Nested Or and And units produce
        /// nested horizontal rows, so the depth of the output follows the depth of the tree.
        /// </summary>
        public static IComponent Render(PatternUnit patternUnit)
        {
            // A null unit is drawn as a default PatternUnit, so callers and the recursive calls
            // below never need their own null checks.
            if (patternUnit == null)
            {
                patternUnit = new PatternUnit();
            }

            var root = UI.Stack();

            // Only these two modes are composite. Every other mode falls through to the flag
            // rendering below.
            if (patternUnit.Mode == PatternMatchingMode.Or
                || patternUnit.Mode == PatternMatchingMode.And)
            {
                // LeftSide and RightSide may be null, because the null check at the top of the
                // next call turns them into default units.
                var left = Render(patternUnit.LeftSide);
                var right = Render(patternUnit.RightSide);
                // The enum's ToString gives the member name, so the label between the two sides
                // reads "Or" or "And".
                var mode = UI.TextBlock(patternUnit.Mode.ToString());
                root.Add(UI.HStack().Children(left, mode, right));

                // The composite branch returns here, so a composite unit's own Type flags are
                // never rendered.
                return root;
            }

            // Rows are added in the order of the checks below, not in the order of the flag
            // values. For example, Type = Lemma | Regex gives a Regex row above a Lemma row.
            var stack = UI.Stack().Vertical();
            // The test `(Type & X) == X` passes only when every bit of X is set in Type. A flag
            // made of several bits needs all of them, and a flag whose value is zero passes for
            // any Type. Each set flag gets its own call with the same unit, so one unit can show
            // several rows.
            if ((patternUnit.Type & PatternUnitType.WhatYouSee) == PatternUnitType.WhatYouSee)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.WhatYouSee, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Regex) == PatternUnitType.Regex)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Regex, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.StringMatch) == PatternUnitType.StringMatch)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.StringMatch, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Lemma) == PatternUnitType.Lemma)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Lemma, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentId) == PatternUnitType.SegmentId)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentId, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentNumeric) == PatternUnitType.SegmentNumeric)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentNumeric, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentStartsWith) == PatternUnitType.SegmentStartsWith)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentStartsWith, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Sentiment) == PatternUnitType.Sentiment)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Sentiment, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.PartOfSpeech) == PatternUnitType.PartOfSpeech)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.PartOfSpeech, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentContains) == PatternUnitType.SegmentContains)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentContains, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.PreviousChine) == PatternUnitType.PreviousChine)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.PreviousChine, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentNotContains) == PatternUnitType.SegmentNotContains)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentNotContains, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Shingle) == PatternUnitType.Shingle)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Shingle, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Pattern) == PatternUnitType.Pattern)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Pattern, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Repetition) == PatternUnitType.Repetition)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Repetition, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Within) == PatternUnitType.Within)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Within, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.StopWordFormatting) == PatternUnitType.StopWordFormatting)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.StopWordFormatting, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.ContainsTextAnnotation) == PatternUnitType.ContainsTextAnnotation)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.ContainsTextAnnotation, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.NotContainsTextAnnotation) == PatternUnitType.NotContainsTextAnnotation)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.NotContainsTextAnnotation, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.SegmentRelativeContains) == PatternUnitType.SegmentRelativeContains)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.SegmentRelativeContains, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.RelativeDistanceFilter) == PatternUnitType.RelativeDistanceFilter)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.RelativeDistanceFilter, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.AbsoluteDistanceFilter) == PatternUnitType.AbsoluteDistanceFilter)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.AbsoluteDistanceFilter, patternUnit));
            }

            // Any is tested the same way as the other flags. Its row appears after the distance
            // filters and before Prefix and Suffix.
            if ((patternUnit.Type & PatternUnitType.Any) == PatternUnitType.Any)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Any, patternUnit));
            }

            if ((patternUnit.Type & PatternUnitType.Prefix) == PatternUnitType.Prefix)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Prefix, patternUnit));
            }

            // Suffix is the last check, so its row is always at the bottom of the stack.
            if ((patternUnit.Type & PatternUnitType.Suffix) == PatternUnitType.Suffix)
            {
                stack.Add(PatternSelectorComponent.RenderViewOnly(PatternUnitType.Suffix, patternUnit));
            }

            // If no flag matched, the vertical stack is empty and the root holds only that empty
            // stack. Horizontal is set here, in the leaf branch only; the composite branch leaves
            // the root at its default orientation.
            root.Horizontal().Children(stack);

            return root;
        }
    }
}
