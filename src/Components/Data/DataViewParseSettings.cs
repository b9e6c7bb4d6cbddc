/*
 * Builds a settings list where a user picks which NLP pipeline parses each primitive string field
 * of a schema. Show returns a deferred component whose builder fetches the pipelines, picks a
 * suggested default and makes one searchable row per qualifying field. Each row has a button that
 * opens a menu to register or unregister a pipeline through the API, and it updates its label only
 * after the call succeeds. All rows share the suggestion observable, so when no suggestion was
 * found, the first successful registration in any row fills it for the others.
 */
using FrontEndAdmin;
using Mosaik;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Components.Messaging;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using static System.Text.RegularExpressions.Regex;
using static TNT.T;

#nullable enable

namespace Mosaik.Components.Data
{
	internal static class DataViewParseSettings
	{
		public static IComponent Show(SchemaDefinition schema, out string sectionName)
		{
			sectionName = t("Parse this data");

			// These two schema names get a placeholder text instead of the pipeline list.
			if (schema.Name == "_FileEntry" ||
				schema.Name == "_WebPage")
				return UI.TextBlock(t("TODO: Files need special handling"));

			// Gets all available pipelines with how many nodes they are used for
			return UI.Defer(BuildControls).S();

			async Task<IComponent> BuildControls()
			{
				ReadOnlyArray<PipelineInfo> pipelines = await API.NLP.GetPipelines();
				// Ranks pipelines by how many fields of this node type they are registered for,
				// keeping only counts above zero. For example, counts of 3 and 1 make the first
				// pipeline the suggestion. The result is null when no pipeline is used for this
				// type.
				PipelineInfo? mostProbable =
					pipelines
					.Select(pi => (Pipeline: pi, Count: pi.UsedForNodes.Count(nt => nt.NodeType == schema.Name)))
					.Where(pic => pic.Count > 0)
					.OrderByDescending(pic => pic.Count)
					.Select(pic => pic.Pipeline)
					.FirstOrDefault();

				// If there's no primary pipeline for this node, then on average these are the non-node specific ones
				if (mostProbable == null)
					mostProbable =
						pipelines
						.Select(pi => (Pipeline: pi, Count: pi.UsedForNodes.Count(nt => !nt.NodeType.StartsWith("_")))) // Some nodes like _File, _WebPage are generic
						.Where(pic => pic.Count > 0)
						.OrderByDescending(pic => pic.Count)
						.Select(pic => pic.Pipeline)
						.FirstOrDefault();

				List<SearchablePipelineForNodeTypeSetting> sp = new();

				// This one observable goes to every row, so a pipeline registered in one row can
				// become the top menu entry in the others.
				var mostProbableObservable = new SettableObservable<PipelineInfo>(mostProbable);

				// Only primitive fields typed "string" get a row, so a schema without them yields
				// an empty list.
				foreach (FieldDefinition f in schema.Fields.Where(f => f.GetSchemaType() == FieldSchemaType.Primitive && f.Type == "string"))
				{
					sp.Add(new SearchablePipelineForNodeTypeSetting(schema.Name, f, pipelines, mostProbableObservable));
				}

				return UI.SearchableList(sp.ToArray()).S();
			}
		}

		sealed class SearchablePipelineForNodeTypeSetting : ISearchableItem
		{
			private readonly string _nodeType;
			private readonly string _displayName;
			private readonly FieldDefinition _field;
			/// <summary>
			/// The row layout is built once in the constructor, and Render returns this same
			/// instance each time.
			/// </summary>
			private readonly Stack _stack;

			public SearchablePipelineForNodeTypeSetting(string nodeType, FieldDefinition field, ReadOnlyArray<PipelineInfo> pipelines, SettableObservable<PipelineInfo> mostProbable)
			{
				_nodeType = nodeType;
				_displayName = NodeRenderer.GetDisplayName(nodeType);
				_field = field;

				_stack = UI.HStack().AlignItemsCenter().WS()
					.Children(UI.HStack().AlignItemsCenter()
						.Children(Mosaik.UI.NodeTypeAndIcon(nodeType).PR(4),
							UI.Icon(Icons.ArrowRight).PR(4),
							UI.TextBlock(_field.Name.InsertSpaceBeforeUpperCase()).Title(_field.Name).PR(16))
						.MinWidth(400.px()),
						CreateUsedFor(pipelines, mostProbable));
			}

			private IComponent CreateUsedFor(ReadOnlyArray<PipelineInfo> pipelines, SettableObservable<PipelineInfo> mostProbable)
			{
				var btn = UI.Button("");

				// The first pipeline already registered for this node type and field, or null. The
				// click handlers capture it and reassign it after each successful call, so the
				// menu rebuilt on each click shows the current state.
				var inUse = pipelines.Where(pi => pi.UsedForNodes.Any(ntf => ntf.NodeType == _nodeType && ntf.FieldName == _field.Name)).FirstOrDefault();

				btn.OnClick((_, _) =>
				{
					var cm = UI.ContextMenu();

					ContextMenu.Item CreateItem(PipelineInfo pi) => UI.ContextMenuItem(CreateRender(pi)).OnClick((_, _) =>
					{
						// If the registration task faults, only an error toast is shown, and the
						// label, inUse and the shared suggestion stay unchanged.
						API.NLP.RegisterForNodeAndField(pi.PipelineUID, _nodeType, _field.Name).ContinueWith(task =>
						{
							if (task.IsFaulted)
							{
								UI.Toast().Error(t($"Failed to register pipeline for parsing {_displayName} > {_field.Name.InsertSpaceBeforeUpperCase()}"));
								return;
							}
							UI.Toast().Success(t($"Pipeline registered for parsing {_displayName} > {_field.Name.InsertSpaceBeforeUpperCase()}"));
							// The button label changes only after the registration call has
							// succeeded, not when the item is clicked.
							btn.ReplaceContent(CreateRender(pi));
							inUse = pi;

							// The suggestion is set only when it is still null, so a suggestion
							// found at load time is never replaced.
							if (mostProbable.Value == null)
							{
								mostProbable.Value = pi;
							}
						}).FireAndForget();
					});

					// The suggested pipeline heads the menu above a divider, and it is listed
					// again among all pipelines below.
					if(mostProbable.Value != null)
					{
						cm.Add(CreateItem(mostProbable.Value));
						cm.Add(UI.ContextMenuItem("").Divider());
					}

					// The unregister entry appears only while a pipeline is recorded for this
					// field.
					if (inUse != null)
					{
						cm.Add(UI.ContextMenuItem(t("Do not parse field")).OnClick((_, _) =>
						{
                            API.NLP.UnregisterForNodeAndField(inUse.PipelineUID, _nodeType, _field.Name).ContinueWith(task =>
                            {
                                if (task.IsFaulted)
                                {
                                    UI.Toast().Error(t($"Failed to remove pipeline for parsing {_displayName} > {_field.Name.InsertSpaceBeforeUpperCase()}"));
                                    return;
                                }
                                UI.Toast().Success(t($"Pipeline removed for parsing {_displayName} > {_field.Name.InsertSpaceBeforeUpperCase()}"));
                                btn.ReplaceContent(UI.TextBlock("Not parsed").Primary());
                                inUse = null;
                            }).FireAndForget();
                        }));
						cm.Add(UI.ContextMenuItem("").Divider());
					}

					foreach (PipelineInfo pi in pipelines)
					{
						cm.Add(CreateItem(pi));
					}

					cm.ShowFor(btn);
				});

				// The initial label shows the registered pipeline, or a prompt when there is none.
				if (inUse != null)
				{
					btn.ReplaceContent(CreateRender(inUse));
				}
				else
				{
					btn.ReplaceContent(UI.TextBlock(t("Click to configure")));
				}

				return btn;
			}

			public bool IsMatch(string searchTerm)
			{
				// The match is a lowercase substring test on node type, field name and display
				// name. An empty term matches every row, because Contains("") is true.
				string s = searchTerm.ToLower();

				return _nodeType.ToLower().Contains(s) ||
					(_field != null && _field.Name.ToLower().Contains(s)) ||
					_displayName.ToLower().Contains(s);
			}

			public IComponent Render() => _stack;

			static IComponent CreateRender(PipelineInfo pi)
			{
				// The numeric Language value is cast to the Language enum to pick the flag shown
				// beside the pipeline name.
				return UI.HStack().AlignItemsCenter().WS()
					.Children(Languages.GetFlagComponent((Language)pi.Language),
					UI.TextBlock(pi.Name).PL(8).SemiBold());
			}
		}
	}
}
