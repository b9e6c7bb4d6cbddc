/*
 * Builds the view for one named set of pattern groups: a header row, then a stack of group views
 * that is rebuilt whenever the outer list changes. When editing is allowed, the header offers
 * buttons to copy the set to a clipboard, clear that clipboard, or delete the set after a
 * confirmation dialog. When editing is not allowed, the header is just the name. The unit
 * clipboard is passed through to each group view, and deletion is left to the caller through
 * onDelete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using static Tesserae.UI;
using TNT;
using Tesserae;

namespace Mosaik.Components.NLP.PatternSpotter
{

	public static class MatchingPatternRenderer
	{

		public static IComponent Render(string name, ObservableList<ObservableList<PatternUnit>> patterns, bool allowEdit, Action onDelete, SettableObservable<PatternUnit> patternUnitClipboard, SettableObservable<SerializableMatchingPattern> patternGroupClipboard)
		{
			var stack = UI.Stack().Vertical();

			if (allowEdit) stack.Add(

				HStack().Children(
					TextBlock(T.t("Pattern")).Primary().AlignCenter().SemiBold(),
					UI.Defer(patternGroupClipboard, (updatedPatternGroupClipboard) => {
						return
							UI.If(updatedPatternGroupClipboard == null,
							UI.Button("").SetIcon(UIcons.CopyAlt, "var(--tss-secondary-foreground-color)").Compact().OnClick((s, e) => {
								// The copy leaves Name empty and snapshots each group's units
								// through Clone into arrays.
								patternGroupClipboard.Value = new SerializableMatchingPattern() {
									Name = "",
									Patterns = patterns.Value.Select(g => g.Value.Select(p => p.Clone()).ToArray()).ToList()
								};
							}),
							UI.Button("").SetIcon(UIcons.Cross, "var(--tss-danger-background-color)").Compact().OnClick((s, e) => {
								patternGroupClipboard.Value = null;
							})
						).AsTask();
					}),	
					UI.Button("").SetIcon(UIcons.Trash, "var(--tss-danger-background-color)").Compact().OnClick((s,e) => {
						// Only confirming the dialog calls onDelete; cancelling does nothing.
						Dialog(T.t("Delete Pattern Group?")).Dark().YesNo(() => onDelete(), () => { }, b => b.Danger().SetIcon(UIcons.Trash, "").SetText(T.t("Delete")), n => n.Primary().SetText(T.t("Cancel")));
					})
				)

			);
			else stack.Add(UI.TextBlock(name));

			stack.Add(
				UI.Defer(patterns, (updatedPatterns) => {
					// Each inner list becomes its own PatternGroupView, sharing the same unit
					// clipboard.
					return UI.Stack().Children(updatedPatterns.Select(patternGroup => PatternGroupView.Render(patternGroup, allowEdit, patternUnitClipboard))).AsTask();
				})
			);

			return stack;
		}
	}
}
