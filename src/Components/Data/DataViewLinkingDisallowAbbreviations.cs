/*
 * Shows the list of abbreviations that the NLP service marks as disallowed and lets the user
 * re-allow each one. `Show` wraps the list in a tooltip. The list loads lazily through `UI.Defer`
 * with one GET for every entry, and is shown as a searchable list of `Abbreviation` items. Each
 * item renders its card once in its constructor. Its re-allow command sends a DELETE for that
 * description and hides the card. It also sets a flag so that later searches no longer match the
 * item.
 */
using System;
using System.Linq;
using Mosaik.API;
using Mosaik.Components.Nodes;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;

namespace Mosaik.Components.Data
{
    public static class DataViewLinkingDisallowAbbreviations
    {
        private static string ToolTop => T.t( "Restore any abbreviations that were previously deleted" );

        public static IComponent Show( out string sectionName )
        {
            sectionName = T.t( "Disallowed Abbreviations" );

            return new ContentWithTooltip( CreateDisallowedAbbreviations(), ToolTop );
        }

        private static IComponent CreateDisallowedAbbreviations()
        {
            return UI.Defer( async () =>
                {
                    // Skip 0 with a limit of `int.MaxValue` requests every disallowed abbreviation
                    // in one call.
                    var disallowedAbbreviations = await REQ.New( "nlp", "abbreviations", "disallowed" )
                        .Skip( 0 )
                        .Limit( int.MaxValue )
                        .GetAsync<AbbreviationsList>();

                    // The array is handed to the searchable list, which uses each item's `IsMatch`
                    // and `Render`.
                    return UI.SearchableList( disallowedAbbreviations.Abbreviations.ToArray() );
                } )
                .H( 10.px() )
                .Grow();
        }

        /// <summary>
        /// Holds the deserialized response; a null array throws at construction.
        /// </summary>
        private sealed class AbbreviationsList
		{
            private readonly ReadOnlyArray<Abbreviation> _abbreviations;

            public AbbreviationsList( ReadOnlyArray<Abbreviation> abbreviations ) =>
                _abbreviations = abbreviations ?? throw new ArgumentNullException( nameof( abbreviations ) );

            public ReadOnlyArray<Abbreviation> Abbreviations => _abbreviations;
        }

        private sealed class Abbreviation : ISearchableItem
        {
            private readonly IComponent _rendered;
            private bool _hasBeenDeleted;

            public Abbreviation( string description, ReadOnlyArray<string> abbreviatedAs )
            {
                // Blank or whitespace-only descriptions are rejected; stored descriptions are
                // trimmed, so the DELETE parameter is the trimmed text.
                if (description.IsNullOrWhiteSpace())
                    throw new ArgumentException( "may not be null, blank or white-space only", nameof( description ) );

                Description = description.Trim();
                AbbreviatedAs = abbreviatedAs ?? throw new ArgumentNullException( nameof( abbreviatedAs ) );

                // The card is created once, and `Render` returns that same instance every time.
                _rendered = UI.CardContent( UI.Header( Components.Nodes._AbbreviationRenderer.CreateTitle( AbbreviatedAs, Description ) ) )
                    .WithExtraCommands(
                        new CommandDefinition( T.t( "Re-allow this abbreviation" ), "r", UIcons.Delete,
                            () =>
                            {
                                // Not awaited: the card collapses right away, without waiting for
                                // the request's result.
                                REQ.New( "nlp", "abbreviations", "disallowed" )
                                    .WithParameter( "description", Description )
                                    .DeleteAsync()
                                    .FireAndForget();

                                // Set before the fade so that the next filter pass excludes this
                                // item.
                                _hasBeenDeleted = true;
                                _rendered.FadeThenCollapse();
                            } ) )
					.Merge();


                _hasBeenDeleted = false;
            }
            public string Description { get; }

            public ReadOnlyArray<string> AbbreviatedAs { get; }

            public bool IsMatch( string searchTerm )
            {
                // A re-allowed item matches no term, even an empty one.
                if (_hasBeenDeleted)
                    return false;

                // A null or empty term matches every item that has not been re-allowed.
                if (searchTerm.IsNullOrEmpty())
                    return true;

                // Case-insensitive substring match: the term "Ab" matches the abbreviation "ABC",
                // and it matches the description too, when that contains "ab".
                var lowerCaseSearchTerm = searchTerm.ToLower();
                return AbbreviatedAs.Any( abbreviatedAs => abbreviatedAs.ToLower()
                           .Contains( lowerCaseSearchTerm ) ) ||
                       Description.ToLower().Contains( lowerCaseSearchTerm );
            }

            public IComponent Render() => _rendered;
        }
    }
}
