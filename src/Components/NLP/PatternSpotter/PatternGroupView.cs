/*
 * Shows a pattern group as a horizontally scrolling row of units, with an insert slot before the
 * first unit and after each one. Defer rebuilds the row whenever the list changes. It also
 * rebuilds each slot whenever the shared clipboard changes: an empty clipboard gives a plus that
 * inserts a new unit, and a filled one gives a chevron that pastes the clipboard unit. With
 * editing off, units render read-only beside disabled slots.
 */
using System.Linq;
using static H5.Core.dom;
using Tesserae;
using static Tesserae.UI;

namespace Mosaik.Components.NLP.PatternSpotter
{
	public static class PatternGroupView
	{
		/// <summary>
		/// Shared by every group view; after a rebuild, the unit matching it is scrolled into view.
		/// </summary>
		private static PatternUnit? _lastAdded;

		public static IComponent Render(ObservableList<PatternUnit> patternGroup, bool allowEdit, SettableObservable<PatternUnit?> patternUnitClipboard)
		{
			// Edits go to patternGroup, not this snapshot, so each one fires a rebuild.
			return Defer(patternGroup, async (updatedPatternGroup) =>
			{
				var patternGroupLayout = ScrollBar.Scroll(HStack());

				if (allowEdit)
				{
					patternGroupLayout.Add(Defer(patternUnitClipboard, async (updatedPatternUnitClipboard) =>
					{
						if (updatedPatternUnitClipboard is null)
						{
							return Button("").SetIcon(UIcons.Cube.Plus, "var(--tss-primary-background-color)", TextSize.XSmall, UIconsWeight.Bold, false).AlignCenter().Compact()
									.OnClick((s, e) =>
									{
										var pNew = new PatternUnit();
										_lastAdded = pNew;

										patternGroup.Insert(0, pNew);
										// Clearing the clipboard turns every slot back into a
										// plus, so a copied unit is pasted once.
										patternUnitClipboard.Value = null;
									}, true);
						}
						else
						{
							return Button("").SetIcon(UIcons.Arrow.Cheveron.Down, "var(--tss-success-background-color)", TextSize.XSmall, UIconsWeight.Bold, false)
												.Compact()
												.OnClick((s, e) =>
												{
													var pNew = updatedPatternUnitClipboard;
													_lastAdded = pNew;

													patternGroup.Insert(0, pNew);
													patternUnitClipboard.Value = null;
												}, true);
						}
					}));
				}
				else
					patternGroupLayout.Add(Button("").SetIcon(UIcons.Cube.Plus, "var(--tss-primary-background-color)", TextSize.XSmall, UIconsWeight.Bold, false).Disabled(true));


				for (int i = 0; i < updatedPatternGroup.Count; i++)
				{
					var patternUnit = updatedPatternGroup[i];
					// A for loop shares one i, so the callbacks capture this copy instead of the
					// final count.
					var localIndex = i;

					if (allowEdit)
					{
						var patternUnitView = PatternUnitViewEditable.Render(patternUnit, pNew =>
						{
							_lastAdded = pNew;
							// Set in place, so the list changes once and one save starts.
							patternGroup[localIndex] = pNew;
						}, () =>
						{
							patternGroup.RemoveAt(localIndex);

							// Putting an empty unit back keeps an editable group from becoming
							// empty.
							if (!patternGroup.Any())
								patternGroup.Add(new PatternUnit());
						}, patternUnitClipboard);

						if (patternUnit == _lastAdded)
						{
							// Built now so the scroll can wait for this element to be mounted.
							var el = patternUnitView.Render();
							DomObserver.WhenMounted(el, () => el.scrollIntoView());
						}

						patternGroupLayout.Add(patternUnitView);

						// The slot after unit i inserts at i+1; after the first unit (i = 0) the
						// new unit goes to index 1.
						var patternUnitIndex = i+1;
						patternGroupLayout.Add(Defer(patternUnitClipboard, async (updatedPatternUnitClipboard) =>
						{
							if (updatedPatternUnitClipboard is null)
							{
								return Button("").SetIcon(UIcons.Cube.Plus, "var(--tss-primary-background-color)", TextSize.XSmall, UIconsWeight.Bold, false).AlignCenter().Compact()
											.OnClick((s, e) =>
											{
												patternGroup.Insert(patternUnitIndex, new PatternUnit());
												patternUnitClipboard.Value = null;
											}, true);
							}
							else 
							{
								return Button("").SetIcon(UIcons.Arrow.Cheveron.Down, "var(--tss-success-background-color)", TextSize.XSmall, UIconsWeight.Bold, false)
													.Compact()
													.OnClick((s, e) =>
													{
														patternGroup.Insert(patternUnitIndex, updatedPatternUnitClipboard);
														patternUnitClipboard.Value = null;
													}, true);
							}
						}));
					}
					else
					{
						patternGroupLayout.Add(PatternUnitRenderer.Render(patternUnit));

						// Disabled buttons keep the same spacing as the editable row.
						patternGroupLayout.Add(Button("").SetIcon(UIcons.Cube.Plus, "var(--tss-primary-background-color)", TextSize.XSmall, UIconsWeight.Bold, false).Disabled(true).Compact());
					}
				}
				
				return patternGroupLayout.Background("var(--tss-secondary-background-color)");
			});
		}
	}
}
