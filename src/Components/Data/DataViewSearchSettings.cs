/*
 * Routes the "search" settings of one schema type to one of three pages: full-text search config,
 * property facets config, or a page of per-type toggles. The first route segment chooses the page,
 * and the translated section title is passed back through an out parameter. The toggles page loads
 * the global search, permission, audit and inferencing settings. From them it works out whether
 * this type is in each list, and it starts each toggle from that value. Every toggle is paired
 * with a button that opens the matching admin page covering all types.
 */
using System;
using System.Linq;

using Mosaik.Schema;
using Tesserae;
using static Tesserae.UI;
using static Mosaik.UI;

using TNT;
using static TNT.T;

#pragma warning disable CS0162, CS1030

namespace Mosaik.Components.Data
{
	static class DataViewSearchSettings
	{
		public static IComponent Show( string[] parts, SchemaDefinition schema, out string sectionName )
		{
			// Only the first segment matters here. parts must hold at least one element, since
			// First throws on an empty array.
			switch ( parts.First() )
			{
				case "text":
					sectionName = t( "Text Search" );
					return
						Mosaik.Settings.FullTextSearchSettings.CreateFullTextSearchConfig( schema.Name )
						.WS();

				case "property_facets":
					sectionName = t( "Property Facets" );
					return
						Mosaik.Settings.PropertyFacetsSettings.CreatePropertyFacetsConfig( schema.Name )
						.WS();

				case "other":
					sectionName = t( "Other Settings" );
					return CreateOther( schema );

				// An unrecognized segment does not throw. It shows a danger-styled card that
				// echoes the segment, and it still sets a section name.
				default:
					sectionName = t( "Unknown Search Route" );
					return
						BackgroundArea(
							Card(
								TextBlock(
									t( $"Unknown option: {parts.First()}" ) )
								.Danger() )
							.P( 32 ) )
						.S();
			}
		}

		/// <summary>
		/// Defer shows the page only after every lookup below has completed. The four facet flags
		/// come from one call, and the other three flags each need their own API call.
		/// </summary>
		static IComponent CreateOther( SchemaDefinition schema )
		{
			return
				Defer
				( async () =>
					{
						var facetsSettings = await Mosaik.API.Search.GetOnlyFacetSettings();

						var isRelated = facetsSettings.DefaultRelatedFacets.Contains( schema.Name );
						var isHidden = facetsSettings.DefaultIgnoreTypes.Contains( schema.Name );
						var isSavedView = facetsSettings.SaveViewsOf.Contains( schema.Name );
						// This flag is inverted because the list names exclusions. A type counts
						// as having a time facet unless it appears in ExcludedFromTimestamp.
						var isTimestamp = !facetsSettings.ExcludedFromTimestamp.Contains( schema.Name );

						// The three lookups are awaited one after another, so page load time is
						// the sum of their latencies.
						var permissions = await API.Nodes.GetPermissionScopedNodeTypes();
						// Being in this list is passed as the starting state of the "Visible to
						// all" toggle.
						var isPermissions = permissions.Contains( schema.Name );

						var auditNodes = await Mosaik.API.Audit.GetAuditNodeTypes();
						var isAuditNodes = auditNodes.Contains( schema.Name );

						var inferencedFacetNodes = await Mosaik.API.Search.GetNodeTypesEnabledForInferencingForFacets();
						var isEnabledInferencedFacet = inferencedFacetNodes.Contains( schema.Name );

						// Every area has the same shape: a toggle that acts on this type alone,
						// started from the flag computed above, and a gear button. The gear button
						// navigates to the admin route that shows that setting for all types.
						return SettingsPage(
							SettingArea( t( "Related Facets" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableRelatedFacetConfig( schema.Name, isRelated ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/search?show=related-facets" ) )
								) ),

							SettingArea( t( "Visible to all (disable Access Control)" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchablePublicAccessNodeTypeConfig( schema.Name, isPermissions ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/access-control" ) )
								) ),

							SettingArea( t( "Audit Logging" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableAuditLoggingNodeTypeConfig( schema.Name, isAuditNodes ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/audit" ) )
								) ),

							SettingArea( t( "Hidden Types" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableHiddenTypeConfig( schema.Name, isHidden ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/search?show=hidden" ) )
								) ),

							SettingArea( t( "Search History" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableSaveViewsOf( schema.Name, isSavedView ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/search?show=search-history" ) )
								) ),

							SettingArea( t( "Time Facet" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableIncludeTimestampOf( schema.Name, isTimestamp ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/search?show=search-timestamp" ) )
								) ),

							SettingArea( t( "Enable inferencing during facet computation" ),
								HStack().NoWrap()
								.Children
								(
									new Mosaik.Settings.SearchableInferencedFacetConfig( schema.Name, isEnabledInferencedFacet ),

									Tesserae.UI.Button( "" )
									.SetIcon( Icons.Gears )
									.Tooltip( t( "View settings for all types" ) )
									.OnClick( () => Router.Navigate( "#/admin/search?show=inferencing-for-facets" ) )
								) ) ).S();
					} ).S();
		}
	}
}
