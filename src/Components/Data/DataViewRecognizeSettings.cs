/*
 * Builds the "Capture" settings section for one schema type. It has two pivot tabs: spotter models
 * trained from existing data, and pattern spotter models. Each tab fetches every NLP model and
 * keeps only those of the right category whose entity type is rooted at this schema's name. The
 * results go into an observable list that a deferred searchable list renders. Each tab has one
 * refresh action. It runs once when the tab is built. It is also handed to the "new" dialog and to
 * every listed model, so creating or changing a model reloads the list.
 */
using H5;
using System;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Schema;
using Mosaik.Settings;
using Tesserae;
using static Tesserae.UI;
using static Mosaik.UI;
using TNT;
using static TNT.T;

#pragma warning disable CS0162, CS1030

namespace Mosaik.Components.Data
{
	static class DataViewRecognizeSettings
	{
		/// <summary>
		/// The out parameter gives the caller the translated section title. The tab contents come
		/// from factory lambdas, so each tab's model fetch happens only when the pivot calls its
		/// factory, not when Show runs.
		/// </summary>
		public static IComponent Show( SchemaDefinition schema, string displayName, out string sectionName )
		{
			sectionName = t( "Capture" );

			return Tesserae.UI.Pivot().S()
				.Pivot( "fromdata", PivotTitle( t( $"Capture from existing {displayName}" ) ), () => CreateSpotterSearch( schema ),
										migrate: true )
				.Pivot( "frompatterns", PivotTitle( t( "Capture using Patterns" ) ),
									() => CreatePatternSpotterSearch( schema ),
									migrate: true );
		}

		static IComponent CreateSpotterSearch( SchemaDefinition schema )
		{
			// The list starts empty and is filled asynchronously by RefreshAsync. The deferred
			// view renders from whatever it holds at the time.
			var obsModels = new ObservableList<ModelInfo>();

			// The local function RefreshAsync can be referenced here even though it is declared
			// below. FireAndForget runs it without awaiting, so this method returns the UI at
			// once.
			Action refresh = () => RefreshAsync().FireAndForget();

			refresh();

			async Task RefreshAsync()
			{
				var models = await Mosaik.API.NLP.GetModels();

				// Clearing before adding keeps repeated refreshes from stacking duplicate entries.
				obsModels.Clear();
				obsModels.AddRange(
						models.Where( m => m.ModelCategory == ModelCategory.Spotter || m.ModelCategory == ModelCategory.CaseSensitiveSpotter )
						.Where( m => m.EntityType.Split( new[] { '.' }, 2 ).First() == schema.Name ) );
			}

			var newSpotter =
				Button( t( "New Spotter" ) )
				.SetIcon( Mosaik.Icons.Functions, "", TextSize.Small )
				.OnClick( () => ModelsSettings.ShowNewSpotterFromGraphModel( refresh, schema.Name ) )
				.Compact();

			// Each SearchableModel receives the same refresh action. The "New Spotter" button sits
			// after the search box, so it stays beside the filter as the list is rebuilt.
			return
				ContentWithTooltip(
					Defer( obsModels,
					models => Task.FromResult<IComponent>( SearchableList( models.Select( model => new SearchableModel( model, refresh ) ).ToArray() ).S()
					.AfterSearchBox( newSpotter ) ) ),
				t(
				"Spotter models are the simplest way to capture references to a data type in other data sources. They're trained only from "
			+   "existing data of this type on the graph, and can possibly include aliases when capturing. Another factor to consider is if "
			+   "your model should be case-sensitive or case-insensitive. This will impact how strict the model is when capturing mentions of "
			+   "this data type in text. A case-sensitive model will only capture exact matches (i.e. 'New York' will not capture 'NEW YORK'), "
			+   "while a case-insensitive model would capture all variations. You can use the [Experiments] tab on the model editor interface "
			+   "to explore what your model is capturing, and you can add specific exceptions if you see any unwanted data being captured." ) );
		}

		/// <summary>
		/// Mirrors CreateSpotterSearch, but lists pattern spotters and opens the pattern spotter
		/// dialog instead.
		/// </summary>
		static IComponent CreatePatternSpotterSearch( SchemaDefinition schema )
		{
			var obsModels = new ObservableList<ModelInfo>();

			Action refresh = () => RefreshAsync().FireAndForget();

			refresh();

			async Task RefreshAsync()
			{
				var models = await Mosaik.API.NLP.GetModels();

				obsModels.Clear();
				// Only the PatternSpotter category is kept here, so models from the spotter tab
				// never appear in this tab.
				obsModels.AddRange(
					models.Where( m => m.ModelCategory == ModelCategory.PatternSpotter )
						.Where( m => m.EntityType.Split( new[] { '.' }, 2 ).First() == schema.Name ) );
			}

			var newPatternSpotter =
				Button( t( "New Pattern Spotter" ) )
				.SetIcon( Mosaik.Icons.Functions, "", TextSize.Small )
				.OnClick( () => ModelsSettings.ShowNewPatternSpotterModel( refresh, schema.Name ) )
				.Compact();

			return
				ContentWithTooltip(
					Defer( obsModels,
					models => Task.FromResult<IComponent>( SearchableList( models.Select( model => new SearchableModel( model, refresh ) ).ToArray() ).S()
					.AfterSearchBox( newPatternSpotter ) ) ),
				t(
				"Pattern Spotter models are used to capture data by describing how it looks like in the text. They are loosely related to Regex, "
			+   "but operate on a different data model, that is the tokenized text produced by an NLP pipeline. Patterns are described by "
			+   "sequences of token-matching rules, and the best way to think on how to create your rules is to use the [Test] area for exploring "
			+   "the tokenization output of some raw text." ) );
		}
	}
}
