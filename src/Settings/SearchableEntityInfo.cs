/*
 * Builds a compact card for one entity, and matches it against a search box. A button shows the
 * entity's names and opens the entity editor. A deferred section asks the API for the entity's
 * data linking and search linking, then lists them, or shows a warning when one or both are
 * missing. The card is built once in the constructor, and Render returns that same instance each
 * time.
 */
using static Mosaik.Helpers.JS;
using System;
using System.Linq;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static ModelEditor;
using static Mosaik.API.NLP;
using static Mosaik.API.Pipelines;
using static Tesserae.UI;

namespace Mosaik.Settings;
internal class SearchableEntityInfo : ISearchableItem
	{
		readonly EntityInfo _entityInfo;
		readonly Action _refresh;
		readonly Card _card;
		/// <summary>
		/// When set, the data-linking row is hidden and only search linking shows; the flag is also
		/// passed on to the entity editor.
		/// </summary>
		private readonly bool _onlyForSearch;

		public SearchableEntityInfo(EntityInfo entityInfo, Action refresh, bool onlyForSearch)
		{
			_entityInfo = entityInfo;
			_refresh = refresh;
			_onlyForSearch = onlyForSearch;

			// Trim only strips outer spaces, so an empty DisplayName with Name "city" gives
			// "[city]".
			Button entityButton =
				Button((entityInfo.DisplayName + $" [{entityInfo.Name}]").Trim())
					.Compact()
					.TextLeft()
					.SemiBold()
					.OnClick(() => Edit());

			_card = Card(
				Stack(Tesserae.Stack.Orientation.Vertical).S().Children(
					HStack()
						.AlignItemsCenter()
						.WS()
						.Children(
							Icon(entityInfo.Icon.AppendStyle(), entityInfo.Color)
								.PT(4)
								.Width(24.px()),
							entityButton
						),
					Defer(async () =>
					{
						// The two lookups run one after the other, and nothing is shown until both
						// have finished.
						ReadOnlyArray<LinkingInfo> refs = await GetLinking(_entityInfo.Name);
						SearchLinkingInfo searchRef = await GetSearchLinking(_entityInfo.Name);

						Stack linking = Stack(Tesserae.Stack.Orientation.Vertical).AlignItemsCenter().Horizontal();
						Stack searchLinking = Stack(Tesserae.Stack.Orientation.Vertical).AlignItemsCenter().Horizontal();

						// Three cases: some linking exists (handled per kind below), or none at
						// all, which gives a single warning and leaves searchLinking empty.
						if (refs.Any() || !string.IsNullOrEmpty(searchRef.NodeType))
						{
							if (refs.Any())
							{
								// Groups links by the node type they link to, then within that
								// group by the source node type, so each source type gets one
								// icon.
								foreach (var g1 in refs.GroupBy(l => l.NodeType))
								{
									linking.Add(TextBlock($"Links to {NodeRenderer.GetStyle(g1.Key).DisplayName} for sources: ")
										.XSmall()
										.Secondary()
										.PR(8));

									foreach (var g2 in g1.GroupBy(l => l.IndexOf.NodeType))
									{
										INodeStyle style = NodeRenderer.GetStyle(g2.Key);

										string iconTooltop = style.DisplayName;
										// Blank field names are dropped, so a tooltip reads like
										// "Document > Title, Body", or just "Document" when no
										// field is named.
										var fields = g2.Select(v => v.IndexOf.FieldName).Where(f => !string.IsNullOrWhiteSpace(f));
										if (fields.Any())
										{
											iconTooltop += " > " + string.Join(", ", fields);
										}

										linking.Add(
											Icon(style.Icon.AppendStyle(), style.Color).XSmall().Tooltip(iconTooltop)
												.PR(8)
										);
									}
								}
							}
							else
							{
								// Reached only when search linking exists but data linking does
								// not.
								linking.Add(TextBlock(T.t("No data linking configured")).XSmall().Secondary().PR(8));
								linking.Add(Icon(UIcons.Triangle, size: TextSize.Small,
									color: "var(--tss-danger-background-color)").XSmall());
							}

							if (!string.IsNullOrEmpty(searchRef.NodeType))
							{
								searchLinking.Add(
									TextBlock(T.t($"Links to {NodeRenderer.GetStyle(searchRef.NodeType).DisplayName} for search query parsing"))
										.XSmall()
										.Secondary()
										.PR(8)
								);
							}
							else
							{
								searchLinking.Add(
									TextBlock(T.t("No search linking configured"))
										.XSmall()
										.Secondary()
										.PR(8)
								);
								searchLinking.Add(Icon(UIcons.Triangle, size: TextSize.Small, color: "var(--tss-danger-background-color)").XSmall());

							}
						}
						else
						{
							linking.Add(TextBlock(T.t("No linking configured")).XSmall().Secondary().PR(8));
							linking.Add(Icon(UIcons.Triangle, size: TextSize.Small, color: "var(--tss-danger-background-color)").XSmall());
						}

						if (_onlyForSearch)
						{
							linking.Collapse();
						}

						// The left padding indents the linking rows beneath the header row.
						return Stack().Children(linking, searchLinking).WS().PL(35);
					}).WS()
				)
			).Compact();
		}

		private void Edit() => EntityEditor.ShowFor(_entityInfo, _refresh, _onlyForSearch);

		/// <summary>
		/// The match is a case-insensitive substring test on either the internal name or the
		/// display name.
		/// </summary>
		public bool IsMatch(string searchTerm)
		{
			string s = searchTerm.ToLower();
			return _entityInfo.Name.ToLower().Contains(s) ||
			       _entityInfo.DisplayName.ToLower().Contains(s);
		}

		public IComponent Render() => _card;
	}
