/*
 * Builds the Explore section for one node type: a search area limited to that type, with facets,
 * selectable result cards and an alias toggle in its header. Schemas whose name starts with an
 * underscore get no Create button. On open it checks in the background for a full-text index on
 * the type and shows a toast if there is none. Each card offers editing and merging other nodes
 * into it as aliases. Both of these, and node creation, re-run the search through the captured
 * search area `sa` so the results refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using H5;
using Mosaik.API;
using Mosaik.Components.Nodes;
using Mosaik.Components.Relationships;
using Mosaik.Helpers;
using Mosaik.Schema;
using static Mosaik.UI;
using static Tesserae.UI;
using Q = Mosaik.Helpers.Queries;
using Tesserae;

namespace Mosaik.Components.Data
{
    internal static class DataViewExplore
    {
        /// <summary>
        /// Returns the component and reports the section title through the out parameter.
        /// </summary>
        public static IComponent Show( SchemaDefinition schema, out string sectionName )
        {
            sectionName = T.t( "Explore" );

            // Not awaited, so the view renders at once and the index toast can appear later.
            AnalyzeIndexesAndCheckWasPrepared().FireAndForget();

            var showAliases = UI.Toggle( T.t( "Show Aliases" ), T.t( "Hide Aliases" ) )
                .Checked( true )
                .Width( 200.px() );

            // `UI.Var` captures the search area in `sa`; the button and command lambdas read it
            // only when clicked, after it is assigned.
            return UI.Var(
					Mosaik.UI.SearchArea( true ),
					out SearchArea sa )
				.AppendToHeader( showAliases )
                .AppendToHeader( UI.If( schema.Name.StartsWith( "_" ),
					UI.Raw(),
					UI.Button( T.t( "Create" ) )
						.SetIcon( UIcons.Add )
						.OnClick( ( s, e ) => NodeEditor.ShowNewNodeModal( schema.Name, () => sa.TriggerSearch() ) ) ) )
				.Renderer( r => r.WithCardCustomizer( ( node, content ) =>
				{
					// Adds two keyboard-shortcut commands to each result card, both bound to that
					// card's node.
					content.ExtraCommands = new CommandDefinition[]
					{
						new CommandDefinition( T.t( "Edit node" ), shortcut: "e+n", UIcons.Edit,
							() => NodeEditor.ShowModal( node, () => sa.TriggerSearch() ) ),
						new CommandDefinition( T.t( "Merge other nodes as aliases" ), shortcut: "a+l", UIcons.Link,
							() => LinkAliases( node ) )
					};
					// Clicking the card title opens a preview of the node instead of its default
					// action.
					content.Header.OnClick = () => NodePreview.For( node );
					content.Header.Title = Header.CreateDefaultNodeTitle( NodeRenderer.GetStyle( node.Type ), node );
				} ).WithSelection() )
				.WithFacets()
                .OnSearch( sr => sr.SetBeforeTypesFacet( schema.Name ).SetOnlyTypes( schema.Name ) )
                .S();

            // Only full-text indexes whose node type equals this schema's name count; an index of
            // any other type leaves the toast showing.
            async Task AnalyzeIndexesAndCheckWasPrepared()
			{
				var indexForThisSchema = (await Indexes.OfType( IndexTypes.FullText ))
					.Where( i => i.NodeType == schema.Name );

				// One matching index is enough to skip the warning.
				if (indexForThisSchema.Any())
					return;

				// The Configure button links to the admin page for this schema with the
				// text-search panel open.
				UI.Toast()
					.Width( 600.px() )
					.Information( UI.HStack().WS().AlignItemsCenter().Children(
						UI.TextBlock( T.t( "You have no search configured for this data type, use the [Text Search] option to configure which fields should be searchable" ) ).Wrap(),
						UI.Button( T.t( "Configure now" ) )
							.SetIcon( UIcons.Cog )
							.NoWrap()
							.Height( 32.px() )
							.OnClick( () => Router.Navigate( $"#/admin/data/nodes?schema={schema.Name}&show=search/text" ) ) ) );
            }

            // Opens a modal to pick other nodes of the same type and merge them into this one as
            // aliases.
            void LinkAliases( Node nodeToMergeAliasesInto )
            {
                // Filled by the node selector with the UIDs the user picks.
                var uidsToMergeAndDelete = new ObservableList<UID.UID128>();
                var nodeTypeRenderer = NodeRenderer.GetFor( nodeToMergeAliasesInto.Type );

                // The modal spans 80% of the viewport in each direction and closes on an outside
                // click.
                UI.Var( UI.Modal(), out Modal modal )
					.LightDismiss()
					.SetHeader( UI.TextBlock( T.t( $"Merge into {Labels.Get( nodeToMergeAliasesInto, nodeTypeRenderer.LabelField )}" ) ).SemiBold().Medium().Primary() )
					.Content( UI.NodeSelector( uidsToMergeAndDelete,
						nodeToMergeAliasesInto.Type,
						new[] { nodeToMergeAliasesInto.UID } ) )
					.SetFooter( UI.Button( "Merge" )
						.SetIcon( UIcons.Checkmark )
						.Primary()
						.OnClickSpinWhile( async () =>
						{
							// With nothing selected, this returns before `modal.Hide()`, so the
							// modal stays open.
							if (!uidsToMergeAndDelete.Any())
							{
								UI.Toast().Information( T.t( "No nodes were selected to merge and so nothing has been done" ) );
								return;
							}

							try
							{
								// Sends the kept UID, the chosen UIDs and the type's label fields
								// in one request.
								await API.Nodes.MergeAsAliases(
									new MergeNodesRequest
									{
                                        ToKeep = nodeToMergeAliasesInto.UID,
										ToMergeAndDelete = uidsToMergeAndDelete.ToArray(),
										LabelFields = nodeTypeRenderer.GetLabelFields()
									} );

								UI.Toast().Information( T.t( "Nodes successfully merged" ) );
								// The search is re-run only after a successful merge.
								sa.TriggerSearch();
							}
							catch
							{
								// Any exception becomes a generic error toast; the search is not
								// re-run.
								UI.Toast().Error( T.t( "An error occurred while trying to merge the nodes" ) );
							}

							// Reached after both success and failure, so the modal closes either
							// way.
							modal.Hide();
						} ) )
					.Width( 80.vw() )
					.Height( 80.vh() )
					.Show();
			}
		}
    }
}
