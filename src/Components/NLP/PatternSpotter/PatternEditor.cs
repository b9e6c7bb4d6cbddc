using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using Tesserae;
using static Tesserae.UI;
using static H5.Core.dom;
using Mosaik.API;
using TString = System.String;
using Mosaik.FrontEnd;
using UID;

namespace Mosaik.Components.NLP.PatternSpotter
{
	/// <summary>
	/// Lists pattern groups with add, paste, copy and delete controls; the constructor taking a
	/// model UID also saves every change to the server, reloads and starts a test run.
	/// </summary>
	public sealed class PatternEditor : IComponent
	{

		private readonly Tesserae.Stack _stack;

		/// <summary>
		/// The clipboards are shared by every rendered group, so copying in one group makes pasting
		/// possible from the editor-level button.
		/// </summary>
		private readonly SettableObservable<PatternUnit> _patternUnitClipboard = new SettableObservable<PatternUnit>(null);
		private readonly SettableObservable<SerializableMatchingPattern> _patternGroupClipboard = new SettableObservable<SerializableMatchingPattern>(null);

        public PatternEditor(ObservableList<ObservableMatchingPattern> patterns)
        {
			bool allowEdit = true;
			_stack = UI.Stack(Tesserae.Stack.Orientation.Vertical).S();
			_stack.Add(
				UI.Defer(patterns, (updatedPatterns) =>	{
					var stack = UI.Stack().Vertical();
					if (updatedPatterns is not null) stack.Children(updatedPatterns.Select(p => MatchingPatternRenderer.Render(p.Name, p.Patterns, allowEdit, () => {
						patterns.Remove(p);
						// Deleting the last group leaves one empty group with a single blank unit,
						// so the list never renders empty.
						if (!patterns.Any())
							patterns.Add(new() { Name = "", Patterns = new(false, new ObservableList<PatternUnit>(false, new PatternUnit()))});
					}, _patternUnitClipboard, _patternGroupClipboard)));
					return stack.AsTask();
				})
			);
				
			// While a group sits on the clipboard the add button is replaced by a paste button;
			// pasting clears the clipboard, so each copy can be pasted once.
			if (allowEdit) _stack.Add(
				UI.Defer(_patternGroupClipboard, (updatedPatternGroupClipboard) => {
					return 
						UI.If(updatedPatternGroupClipboard == null,
						UI.Button("").SetIcon(UIcons.Plus, "var(--tss-primary-background-color)").OnClick((s, e) => {
							patterns.Add(new());
						}),
						UI.Button("").SetIcon(UIcons.Paste, "var(--tss-primary-background-color)").OnClick((s, e) => {
							patterns.Add(ObservableMatchingPattern.FromResponse(updatedPatternGroupClipboard));
							_patternGroupClipboard.Value = null;

						})
					).AsTask();
				})
			);

		}

		public PatternEditor(UID128 modelUID, Action triggerTestModel)
        {
			bool allowEdit = true;
			// Starts empty; the server data arrives through the load below, which replaces the
			// contents.
			var patterns = new ObservableList<ObservableMatchingPattern>(); // default

			_stack = UI.Stack(Tesserae.Stack.Orientation.Vertical).S();
			_stack.Add(
				UI.Defer(patterns, (updatedPatterns) =>	{
					var stack = UI.Stack().Vertical();
					if (updatedPatterns is not null) stack.Children(updatedPatterns.Select(p => MatchingPatternRenderer.Render(p.Name, p.Patterns, allowEdit, () => {
						patterns.Remove(p);
						if (!patterns.Any())
							patterns.Add(new() { Name = "", Patterns = new(false, new ObservableList<PatternUnit>(false, new PatternUnit()))});
						// Deletion only changes the list itself and not a group's units, so the
						// observer below would not fire; the save is started here instead.
						SaveListChange();
					}, _patternUnitClipboard, _patternGroupClipboard)));
					return stack.AsTask();
				})
			);
				
			if (allowEdit) _stack.Add(
				UI.Defer(_patternGroupClipboard, (updatedPatternGroupClipboard) => {
					return 
						UI.If(updatedPatternGroupClipboard == null,
						UI.Button("").SetIcon(UIcons.Plus, "var(--tss-primary-background-color)").OnClick((s, e) => {
							patterns.Add(new());
							SaveListChange();
						}),
						UI.Button("").SetIcon(UIcons.Paste, "var(--tss-primary-background-color)").OnClick((s, e) => {
							patterns.Add(ObservableMatchingPattern.FromResponse(updatedPatternGroupClipboard));
							_patternGroupClipboard.Value = null;
							SaveListChange();
						})
					).AsTask();
				})
			);

			// Saves the whole list and reloads it: adding, pasting or deleting a group starts it
			// directly, and every change of a group's units through the observer below. Clear and
			// AddRange change the list, so that observer runs again and hooks up the replaced groups.
			void SaveListChange() => SaveAndReloadAsync(modelUID, patterns.Select(p => p.ToResponse()).ToArray(), updatedPatternsFromServer => {
				patterns.Clear();
				patterns.AddRange(updatedPatternsFromServer.Select(p => ObservableMatchingPattern.FromResponse(p)));
			}, triggerTestModel).FireAndForget();

			// Runs again after every change of the list, attaching change handlers to the group
			// lists not yet hooked (those of a reload or of an added group); ObserveFutureChanges
			// keeps the attach itself from starting a save.
			var hookedGroups = new HashSet<ObservableList<PatternUnit>>();
			patterns.Observe((updatedPatterns) => {//foreach pattern
				foreach (var pattern in updatedPatterns) {
					foreach (var patternGroup in pattern.Patterns) {// which has changed, save meaning send to backend and reload
						if (!hookedGroups.Add(patternGroup)) continue;
						patternGroup.ObserveFutureChanges((updatedPatternGroup) => SaveListChange());
					}
				}
			});

			MaybeLoadDataAsync(modelUID, patterns.Select(p => p.ToResponse()).ToArray(), updatedPatterns => {
				patterns.Clear();
				patterns.AddRange(updatedPatterns.Select(p => ObservableMatchingPattern.FromResponse(p)));
			}, triggerTestModel).FireAndForget();

		}

		private async Task MaybeLoadDataAsync(UID128 modelUID, SerializableMatchingPattern[] currentPatterns, Action<SerializableMatchingPattern[]> updatePatterns, Action triggerTestModel)
		{
			var loadedPatterns = (await API.NLP.GetPatternsFor(modelUID)).ToArray();
			// SequenceEqual compares the arrays element by element, so the list is rebuilt only
			// when the server differs from what was sent; the test run starts either way.
			if (!currentPatterns.SequenceEqual(loadedPatterns)) updatePatterns(loadedPatterns); // only bother with updating if the loaded data is not equal to the already existing local data
			triggerTestModel();
		}

		public HTMLElement Render()
		{
			return _stack.Render();
		}

		private async Task SaveAndReloadAsync(UID128 modelUID, SerializableMatchingPattern[] currentPatterns, Action<SerializableMatchingPattern[]> updatePatterns, Action triggerTestModel)
		{
			// Clearing the unit clipboard before saving drops a copied unit that may belong to a
			// group about to be replaced by the reload.
			_patternUnitClipboard.Value = null;
			await API.NLP.SetPatternsFor(modelUID, currentPatterns);
			// Saving and then loading means the shown list reflects whatever the server stored,
			// not just what was sent.
			await MaybeLoadDataAsync(modelUID, currentPatterns, updatePatterns, triggerTestModel); // should always reload because even morphology can change something else
		}
	}
}
