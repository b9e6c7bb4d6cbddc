/*
 * Builds a full-page view of one node type's data for users. It resolves the schema by name, then
 * takes the type's icon style and display name from the node renderer. The page stacks a header
 * row over a card that holds a search area limited to that type. The header row has a "Data Hub"
 * link back to `#/data`, a separator icon, and a subtitle with the type's icon and name. Admins
 * also see the raw schema name, with an internal-type note. `Render` only delegates to the
 * background container built in the constructor.
 */
using H5;
using Mosaik.Components.Nodes;
using Q = Mosaik.Helpers.Queries;
using JS = Mosaik.Helpers.JS;
using Tesserae;
using Mosaik.Schema;

namespace Mosaik.Components.Data
{
    /// <summary>
    /// All the UI is built once in the constructor, and the fields keep it for `Render`.
    /// </summary>
    public sealed class DataViewForUsers : IComponent
    {
        private readonly INodeStyle _style;
        private readonly string _displayName;
        private readonly SearchArea _searchArea;
        private readonly BackgroundArea _container;
        private readonly SchemaDefinition _schema;

        public DataViewForUsers( string schemaToOpen )
        {
            _schema = SchemaManager.Nodes[schemaToOpen];
            _style = NodeRenderer.GetStyle( _schema.Name );
            _displayName = NodeRenderer.GetDisplayName( _schema.Name );

            // `SetBeforeTypesFacet` and `SetOnlyTypes` both take the schema name, so results stay
            // within this node type.
            _searchArea = UI.SearchArea( belowTypeToScopeBy: true )
				.WithFacets()
				.OnSearch( sr => sr.SetBeforeTypesFacet( _schema.Name ).SetOnlyTypes( _schema.Name ) )
				.S();

            // The subtitle shows the display name, or the schema name when the renderer returns
            // null.
            var subtitle = UI.HStack().AlignItemsCenter().WS().P( 0 ).Children(
				UI.Icon( JS.FontAwesome.AppendStyle( _style.Icon ), _style.Color )
					.Medium()
					.PR( 16 ),
				UI.TextBlock( _displayName ?? _schema.Name )
					.TextLeft()
					.Secondary()
					.Medium()
					.SemiBold()
					.Ellipsis() );

            // A null display name also differs from the schema name, so admins see this line in
            // that case too.
            if (_displayName != _schema.Name
                && CurrentUser.IsAdmin)
            {
                subtitle.Add(
                    UI.TextBlock( T.t( $"Schema Name: '{_schema.Name}' {(_schema.IsInternal ? T.t( " (this is an internal node type)" ) : "")}" ) )
                        .TextLeft()
                        .Secondary()
                        .XSmall()
                        .SemiBold()
                        .Ellipsis()
						.PL( 32 ));
            }
            
			// Built with an empty label and then given its own text content, so it looks like
			// plain secondary text and not a padded button.
			var returnHome = UI.Button( "" )
                .ReplaceContent( UI.TextBlock( T.t( "Data Hub" ) )
                    .TextLeft()
                    .Secondary()
                    .Medium()
                    .SemiBold()
                    .NoWrap() )
                .NoPadding()
                .NoMargin()
                .NoMinSize()
                .OnClick( ( s, e ) => Router.Navigate( "#/data" ) );

            // A 10px base width with Grow lets the subtitle take the remaining row width and
            // shrink so its Ellipsis can truncate.
            var leftSide = subtitle.W( 10.px() ).Grow();

            // The search card has a 5% base height and grows to fill the space under the header
            // row.
            _container = UI.BackgroundArea(
                UI.Stack()
                    .PT( 16 )
                    .PB( 16 )
                    .PL( 30 )
                    .PR( 30 )
                    .Children(
                        UI.HStack().AlignItemsCenter().Children(
                            UI.HStack().AlignItemsCenter().W( 10.px() ).Grow().Children(
								returnHome,
                                UI.Icon( UIcons.Close, size: TextSize.Small, weight: UIconsWeight.Regular )
                                    .PL( 8 )
                                    .PR( 16 )
                                    .LightFade()
                                    .Foreground( "var(--tss-secondary-foreground-color)" ),
                                leftSide ) )
                            .PR( 1 )
                            .PL( 9 )
                            .PT( 8 ),
						UI.Card( _searchArea.S() )
                            .NoAnimation()
                            .WS()
                            .Height( 5.percent() )
                            .Grow()
                    )
                    .S()
                );
		}

        // ┌────────────────────────┐
        // │ IComponent Implemented │
        // └────────────────────────┘

        public H5.Core.dom.HTMLElement Render() => _container.Render();
    }
}
