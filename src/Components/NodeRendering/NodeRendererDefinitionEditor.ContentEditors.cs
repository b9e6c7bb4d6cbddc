/*
 * Builds the editing controls for each kind of node renderer item. The public RenderEditor picks a
 * private overload by the item's runtime type. Each overload builds a titled editor block whose
 * inputs write straight into the item it was given and then call onChange, so items are edited in
 * place and the caller learns of each change through that callback. Container items (split view,
 * tabs, base content, label) show nested items through RenderEditorForNestedItem. They either
 * re-render from observables or rebuild their child lists with local PopulateChildren functions
 * when entries are added or removed. All overloads except the per-tab one then pass the item and
 * its block to onCustomise when it is set, so the caller can change the result.
 */
namespace Mosaik.Components.NodeRendering
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Mosaik.Schema;
    using Tesserae;
    using static Tesserae.UI;
    using static NodeRendererDefinitionEditor;
    using UI = Tesserae.UI;

    /// <summary>
    /// Holds one RenderEditor overload per content type, plus helpers for the field format
    /// dropdowns. Editing state lives only in the edited items and in locals captured by UI
    /// callbacks.
    /// </summary>
    public static class ContentEditors
    {
        /// <summary>
        /// Pairs a stored format value with an optional display text; when text is null,
        /// CreateFormatDropdownItems shows the value itself in the dropdown.
        /// </summary>
        private class FormatOption
        {
            /// <summary>
            /// Written to FieldContent.StringFormat when the option is selected, and compared with
            /// it to preselect the option.
            /// </summary>
            public string value;
            /// <summary>
            /// Label shown instead of value; may be null.
            /// </summary>
            public string text;

            public FormatOption(string value, string text)
            {
                this.value = value;
                this.text = text;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of content to the matching private overload. Cases are
        /// tested top to bottom, so the first matching type wins. A null content matches none of
        /// the type patterns and falls into the default branch, as does any unlisted type, so both
        /// throw.
        /// </summary>
        public static IComponent RenderEditor(
        INodeRendererItem content,
        SchemaDefinition schema,
        RenderingLocationOption renderingOn,
        Action onChange,
        Action<INodeRendererItem, IComponent> onCustomise)
        {
            switch (content)
            {
                case SplitViewContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case SingleNeighborContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case SimilarSearchContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case NeighborsSearchContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case TabsContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case BaseContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case EndpointContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case FieldContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case GraphViewContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case LabelAndContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case LinkContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case NeighborsLinks This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                case PlainTextContent This: return RenderEditor(This, schema, renderingOn, onChange, onCustomise);
                default: throw new Exception("Invalid type");
            }
        }

        /// <summary>
        /// Edits the two panes of a split view. Each side has its own observable, so setting or
        /// clearing one side re-renders only that side's Defer. With no content the side shows an
        /// add button; otherwise it shows the nested item's editor.
        /// </summary>
        static IComponent RenderEditor(
            SplitViewContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            // Seeded from the current panes, so an existing layout opens showing its editors
            // rather than add buttons.
            var obsLeft = new SettableObservable<INodeRendererItem>(This.Left);
            var obsRight = new SettableObservable<INodeRendererItem>(This.Right);
            var rendered = EditorBlock("Split View",
                RemovableBlock("Left Side", () => { obsLeft.Value = null; This.Left = null; onChange(); },
                    Defer<INodeRendererItem>(obsLeft, itemContent => Task.FromResult<IComponent>(
                        If(itemContent == null,
                            () => AddButtonFor<INodeRendererItem>("Set left content", Icons.Pen, newItem =>
                            { This.Left = newItem; obsLeft.Value = newItem; onChange(); }),
                            () => itemContent.RenderEditorForNestedItem(schema, renderingOn, onChange, onCustomise,
                                This, replacedWith => { This.Left = replacedWith; onChange(); })
                        )
                    ))
                ),
                RemovableBlock("Right Side", () => { obsRight.Value = null; This.Right = null; onChange(); },
                    Defer<INodeRendererItem>(obsRight, itemContent => Task.FromResult<IComponent>(
                        If(itemContent == null,
                            () => AddButtonFor<INodeRendererItem>("Set right content", Icons.Pen, newItem =>
                            { This.Right = newItem; obsRight.Value = newItem; onChange(); }),
                            () => itemContent.RenderEditorForNestedItem(schema, renderingOn, onChange, onCustomise,
                                This, replacedWith => { This.Right = replacedWith; onChange(); })
                        )
                    ))
                )
            );

            // onCustomise is optional; when given it receives the item together with its finished
            // block.
            onCustomise?.Invoke(This, rendered);
            return rendered;
        }


        /// <summary>
        /// Edits which neighbor is embedded, chosen by a node type and an edge type, and whether
        /// that neighbor's header and footer are kept.
        /// </summary>
        static IComponent RenderEditor(
            SingleNeighborContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            // An empty stored NeighborType is passed as a null selection so the dropdown starts
            // with nothing chosen. includeEmpty lets the user return to no node type, while the
            // edge type dropdown below offers no empty entry.
            var nodeType = Mosaik.UI.NodeTypesSingleSelectDropdown(
                nodeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.NeighborType) ? default(string?) : This.NeighborType,
                includeEmpty: true
            );
            var edgeType = Mosaik.UI.EdgeTypesSingleSelectDropdown(
                edgeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.EdgeType) ? default(string?) : This.EdgeType,
                includeEmpty: false
            );

            nodeType.AsObservable().Observe(sel =>
            {
                // A cleared selection arrives as null and is stored as an empty string, the same
                // form an unset type has above. The comparison keeps a repeated value from calling
                // onChange again.
                var value = sel.Value ?? "";
                if (This.NeighborType != value)
                {
                    This.NeighborType = value;
                    onChange();
                }
            });
            edgeType.AsObservable().Observe(sel =>
            {
                var value = sel.Value ?? "";
                if (This.EdgeType != value)
                {
                    This.EdgeType = value;
                    onChange();
                }
            });

            // Unlike the dropdowns, the toggles write and report their state on every change event
            // without comparing it with the stored flag.
            var keepHeader = UI.Toggle("Keep Header", "Hide Header").OnChange((t, _) =>
            {
                This.KeepHeader = t.IsChecked;
                onChange();
            }).Checked(This.KeepHeader);
            var keepFooter = UI.Toggle("Keep Footer", "Hide Footer").OnChange((t, _) =>
            {
                This.KeepFooter = t.IsChecked;
                onChange();
            }).Checked(This.KeepFooter);

            var rendered = EditorBlock("Embedded Neighbor",
                UI.Label("Node Type").Inline().AutoWidth(1).SetContent(nodeType),
                UI.Label("Edge Type").Inline().AutoWidth(1).SetContent(edgeType),
                UI.Label("Header").Inline().AutoWidth(1).SetContent(keepHeader),
                UI.Label("Footer").Inline().AutoWidth(1).SetContent(keepFooter)
            );

            // With no onCustomise the block is returned as built.
            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits a single tab of a TabsContent: its title, its icon and its content. It is called
        /// only from the TabsContent editor, which passes the parent and the tab's zero-based
        /// index. ShouldAllowEdit, given the schema name, the tab and that index, decides whether
        /// title and content may be changed. The nested content editor receives the parent
        /// TabsContent as its container. Unlike the other overloads this one does not call
        /// onCustomise.
        /// </summary>
        static IComponent RenderEditor(
            TabContent This,
            TabsContent parent,
            int index,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {

            // Drives the content area: setting its value swaps between the add button and the
            // nested editor.
            var obsItem = new SettableObservable<INodeRendererItem>(This.Content);
            // Text shown beside the preview button; it is replaced whenever a new icon is chosen.
            var icon = UI.TextBlock(This.Icon ?? "circle");
            var iconPreview = UI.Button("")
                .Tooltip("Click to change")
                .Compact()
                .Width(42.px());

            // With no icon stored, the preview shows a circle and the label shows "circle";
            // a stored icon is shown the way a newly selected one is.
            if (string.IsNullOrWhiteSpace(This.Icon))
            {
                iconPreview.SetIcon("fal fa-circle");
            }
            else
            {
                iconPreview.SetIcon("fal fa-" + This.Icon);
            }

            // Clicking opens a modal holding a FontAwesomeSelector. The modal is captured through
            // UI.Var so that the selection callback, which runs after the modal is built, can hide
            // it.
            iconPreview.OnClick((a, __) => {
                Modal? modal = null;
                UI.Var<Modal>(UI.Modal("Select an icon")
                    .Width(80.vw())
                    .Height(80.vh()),
                    out modal).Content(new FontAwesomeSelector(selected => {
                        // Every "fa-" is removed from the selector's value before it is stored;
                        // for example "fa-star" becomes "star". The preview then puts the prefix
                        // back as "fal fa-star".
                        icon.Text = selected.Replace("fa-", "");
                        This.Icon = icon.Text;
                        iconPreview.SetIcon("fal fa-" + icon.Text);
                        onChange();
                        modal.Hide();
                    })).Show();
            }, true);

            // The heading adds one to the index, so index 0 shows "Tab 1". When ShouldAllowEdit is
            // false, the title appears as plain text instead of a text box.
            return EditorBlock($"Tab {index + 1}",
                UI.Label("Title").Inline().AutoWidth(1).SetContent(UI.If(
                    Mosaik.FrontEnd.Components.Nodes.CustomRendererHelper.ShouldAllowEdit(schema.Name, This, index),
                    UI.TextBox("").SetText(This.Title).OnChange((tb, e) =>
                    {
                        // The text box writes the title and reports it on each change.
                        This.Title = tb.Text;
                        onChange();
                    }),
                    UI.TextBlock(This.Title)
                )),
                UI.Label("Icon").Inline().AutoWidth(1).SetContent(
                    UI.HStack().AlignItemsCenter().Children(
                        iconPreview,
                        icon.Width(100.px()).MaxWidth(400.px()).Grow(1)
                    ).WS()
                ),
                UI.If(Mosaik.FrontEnd.Components.Nodes.CustomRendererHelper.ShouldAllowEdit(schema.Name, This, index),
                    () => Defer<INodeRendererItem>(obsItem, itemContent => Task.FromResult<IComponent>(
                            If(itemContent == null,
                                () => AddButtonFor<INodeRendererItem>(TNT.T.t("Set tab content"), Icons.ChevronRight, newItem =>
                                {
                                    // Setting content writes the item and the observable together,
                                    // so the Defer swaps the add button for the nested editor.
                                    This.Content = newItem;
                                    obsItem.Value = newItem;
                                    onChange();
                                }),
                                () => RemovableBlock("", () =>
                                {
                                    // Removing content clears both the item and the observable,
                                    // which brings the add button back.
                                    This.Content = null;
                                    obsItem.Value = null;
                                    onChange();
                                },
                                    itemContent.RenderEditorForNestedItem(schema, renderingOn, onChange, onCustomise, parent,
                                        replacedWith => { This.Content = replacedWith; onChange(); }))
                        ))),
                    () => UI.TextBlock("Note: For this node type, this aspect of the rendering can not be changed").XSmall().Secondary().P(4)
                )
            );
        }

        /// <summary>
        /// Similar content has no settings, so its editor is an empty titled block.
        /// </summary>
        static IComponent RenderEditor(
            SimilarSearchContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var rendered = EditorBlock("Similar");

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits a search over neighbors: which node and edge types to search, and whether the
        /// search box, facets and alphabetical sort are offered. Type selections are stored in
        /// NeighborType and EdgeType as single strings joined with semicolons. The dropdowns are
        /// seeded from NeighborTypes and EdgeTypes.
        /// </summary>
        static IComponent RenderEditor(
            NeighborsSearchContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {

            // An empty NeighborType means nothing is preselected; otherwise NeighborTypes seeds
            // the selection. The edge dropdown follows the same rule with EdgeType and EdgeTypes.
            var searchAgainsTypeOptions = Mosaik.UI.NodeTypesMultiSelectDropdown(
                nodeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.NeighborType) ? null : This.NeighborTypes,
                includeEmpty: true
            );
            var searchAgainsEdgeOptions = Mosaik.UI.EdgeTypesMultiSelectDropdown(
                edgeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.EdgeType) ? null : This.EdgeTypes
            );

            // Each toggle compares its state with the stored flag first, so onChange runs only on
            // a real change.
            var facets = UI.Toggle().Checked(This.ShowFacets).OnChange((t, _) =>
            {
                if (This.ShowFacets != t.IsChecked)
                {
                    This.ShowFacets = t.IsChecked;
                    onChange();
                }
            });
            var searchBox = UI.Toggle().Checked(This.ShowSearchBox).OnChange((t, _) =>
            {
                if (This.ShowSearchBox != t.IsChecked)
                {
                    This.ShowSearchBox = t.IsChecked;
                    onChange();
                }
            });
            var sortAlphabetically = UI.Toggle().Checked(This.SortAlphabetically).OnChange((t, _) =>
            {
                if (This.SortAlphabetically != t.IsChecked)
                {
                    This.SortAlphabetically = t.IsChecked;
                    // Turning the sort on shows a warning toast before the change is reported;
                    // turning it off does not.
                    if (This.SortAlphabetically)
                    {
                        UI.Toast().Warning("Careful, sorting alphabetically can be very slow to compute if you have too many results to load!");
                    }
                    onChange();
                }
            });

            searchAgainsTypeOptions.AsObservable().Observe(sel =>
            {
                // Blank entries are dropped before joining. For example, a selection of "Person",
                // "" and "Place" is stored as "Person;Place", and an empty selection is stored as
                // an empty string. onChange runs on every notification, even when the joined value
                // is the same.
                This.NeighborType = string.Join(";", sel.Where(s => !string.IsNullOrWhiteSpace(s)));
                onChange();
            });
            searchAgainsEdgeOptions.AsObservable().Observe(sel =>
            {
                This.EdgeType = string.Join(";", sel.Where(s => !string.IsNullOrWhiteSpace(s)));
                onChange();
            });

            var rendered = EditorBlock("Search on Neighbors",
                UI.Label("Node Type").Inline().AutoWidth(1).SetContent(searchAgainsTypeOptions),
                UI.Label("Edge Type").Inline().AutoWidth(1).SetContent(searchAgainsEdgeOptions),
                UI.Label("Search Box").Inline().AutoWidth(1).SetContent(searchBox),
                UI.Label("Facets Popup").Inline().AutoWidth(1).SetContent(facets),
                UI.Label("Sort Alphabetically (careful!)").Inline().AutoWidth(1).SetContent(sortAlphabetically)
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits the list of tabs. The tabs and their add buttons are kept as a flat list of
        /// components in obsItems, which the Defer renders as a vertical stack. Any insert or
        /// removal rebuilds the whole list through PopulateChildren.
        /// </summary>
        static IComponent RenderEditor(
            TabsContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var obsItems = new ObservableList<IComponent>();
            // A missing tab array is replaced by one empty tab. onChange is called so that this
            // default is saved before the editor is shown.
            if (This.Tabs == null)
            {
                This.Tabs = new[] { new TabContent() };
                onChange();
            }
            // Fills obsItems before the block is built, so the first render already shows the
            // tabs.
            PopulateChildren();
            var rendered = EditorBlock("Tabs",
                UI.Defer(obsItems, items => UI.Stack(Tesserae.Stack.Orientation.Vertical)
                        .Children(items)
                        .WS()
                        .AsTask()
                    ).WS()
                );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;

            // Rebuilds every entry from This.Tabs. For n tabs, i runs from 0 to n inclusive,
            // giving an add button before each tab and one after the last. Two editable tabs give:
            // add, tab 1, add, tab 2, add. Where ShouldAllowEdit is false for tab i, the add
            // button before it is left out and the tab gets no remove wrapper. No tab can then be
            // inserted directly before it, and it cannot be removed.
            void PopulateChildren()
            {
                obsItems.Clear();

                for (var i = 0; i <= This.Tabs.Length; ++i)
                {
                    // Copies the loop variable, which all iterations share, so each closure keeps
                    // its own position rather than the value i has after the loop.
                    var iLocal = i;

                    if(i == This.Tabs.Length || 
                        Mosaik.FrontEnd.Components.Nodes.CustomRendererHelper.ShouldAllowEdit(schema.Name, This.Tabs[i], i))
                    {
                        obsItems.Add(
                            NodeRendererDefinitionEditor.AddButton("Add new tab", Icons.ChevronRight)
                                .OnClick((a, __) =>
                                {
                                    // The array is replaced by the result of InsertAt at this
                                    // button's position. The list is rebuilt before onChange so
                                    // the editor already shows the new array.
                                    This.Tabs = This.Tabs.InsertAt(iLocal, new TabContent());
                                    PopulateChildren();
                                    onChange();
                                }, true)
                        );
                    }

                    if (i < This.Tabs.Length)
                    {
                        if (Mosaik.FrontEnd.Components.Nodes.CustomRendererHelper.ShouldAllowEdit(schema.Name, This.Tabs[i], i))
                        {
                            obsItems.Add(
                                RemovableBlock("", () => removeTab(This.Tabs[iLocal]),
                                    RenderEditor(This.Tabs[i], This, iLocal, schema, renderingOn, onChange, onCustomise)
                                )
                            );
                        }
                        else
                        {
                            // Tabs that can't be edited are still shown. The tab editor itself
                            // makes their title read-only and replaces their content editor with a
                            // note.
                            obsItems.Add(
                                RenderEditor(This.Tabs[i], This, iLocal, schema, renderingOn, onChange, onCustomise)
                            );
                        }
                    }
                }

                // Replaces the array with the result of Remove for the given tab, then rebuilds
                // the list and reports the change.
                void removeTab(TabContent toRemove)
                {
                    This.Tabs = This.Tabs.Remove(toRemove);
                    PopulateChildren();
                    onChange();
                }
            }
        }

        /// <summary>
        /// Edits a container whose content is an ordered array of nested items, titled with the
        /// item's Name. It follows the same add-button and rebuild pattern as the tabs editor, but
        /// every position gets an add button and every child can be removed.
        /// </summary>
        static IComponent RenderEditor(
            BaseContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var obsItems = new ObservableList<IComponent>();
            // A null array becomes an empty one so the loop below can read its Length. Unlike the
            // tabs editor, this does not call onChange.
            if (This.Content == null)
            {
                This.Content = new INodeRendererItem[] { };
            }
            PopulateChildren();
            var rendered = EditorBlock(This.Name,
                UI.Defer(obsItems, items => UI.Stack(Tesserae.Stack.Orientation.Vertical)
                        .Children(items)
                        .WS()
                        .AsTask()
                    ).WS()
                );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;

            void PopulateChildren()
            {
                obsItems.Clear();

                // For n children, n + 1 add buttons are interleaved with them. Two children give
                // add, child 1, add, child 2, add; with none there is a single add button.
                for (var i = 0; i <= This.Content.Length; ++i)
                {
                    var iLocal = i;

                    // In the compact view the add button offers only ICompactViewItem types;
                    // elsewhere it offers any INodeRendererItem.
                    if (renderingOn == RenderingLocationOption.CompactView)
                    {
                        obsItems.Add(
                            AddButtonFor<ICompactViewItem>(TNT.T.t("Add new content"), Icons.ChevronRight, ni =>
                            {
                                This.Content = This.Content.InsertAt(iLocal, ni);
                                PopulateChildren();
                                onChange();
                            })
                        );
                    }
                    else
                    {
                        obsItems.Add(
                            AddButtonFor<INodeRendererItem>(TNT.T.t("Add new content"), Icons.ChevronRight, ni =>
                            {
                                This.Content = This.Content.InsertAt(iLocal, ni);
                                PopulateChildren();
                                onChange();
                            })
                        );
                    }

                    if (i < This.Content.Length)
                    {
                        // Each child is wrapped so it can be removed. A replacement from its
                        // nested editor is written into the same array slot at iLocal and
                        // reported, without rebuilding the list.
                        obsItems.Add(
                            RemovableBlock("", () => removeChildAt(This.Content[iLocal]),
                                This.Content[iLocal].RenderEditorForNestedItem(schema, renderingOn, onChange, onCustomise, This,
                                    replacedWith => { This.Content[iLocal] = replacedWith; onChange(); })
                            )
                        );
                    }
                }

                // Takes the item rather than its index, replaces the array with the result of
                // Remove, then rebuilds and reports.
                void removeChildAt(INodeRendererItem toRemove)
                {
                    This.Content = This.Content.Remove(toRemove);
                    PopulateChildren();
                    onChange();
                }
            }

        }

        /// <summary>
        /// Edits content backed by an endpoint: which endpoint, what kind of response to render
        /// and, for graph view responses, whether graph interaction is enabled.
        /// </summary>
        static IComponent RenderEditor(
            EndpointContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {

            var selectEndpoint = UI.Dropdown();
            // One dropdown item per EndpointReturnType value, labelled with the enum name. The
            // stored Type is preselected, and choosing a different value updates it.
            var selectType = UI.Dropdown().Items(Enum.GetValues(typeof(EndpointContent.EndpointReturnType)).Cast<EndpointContent.EndpointReturnType>().Select(e =>
                UI.DropdownItem(e.ToString())
                    .SelectedIf(This.Type == e)
                    .OnSelected((_) =>
                    {
                        if (This.Type != e)
                        {
                            This.Type = e;
                            onChange();
                        }
                    })
            ).ToArray());

            // The endpoint list is loaded asynchronously and not awaited. The block is returned
            // with an empty endpoint dropdown that is filled once the list arrives.
            PopulateEndpoints(selectEndpoint).FireAndForget();

            var rendered = EditorBlock(This.Name,
                UI.Label("Endpoint").Inline().AutoWidth(1).SetContent(selectEndpoint),
                UI.Label("Response Type").Inline().AutoWidth(1).SetContent(selectType),
                UI.Defer(selectType.AsObservable(), selectedType =>
                {
                    // The extra row follows the response type dropdown's current selection,
                    // matched by item text against the GraphView name. Any other type, or no
                    // selection, renders an empty raw component.
                    if (selectedType.Any() && selectedType.First().Text == EndpointContent.EndpointReturnType.GraphView.ToString())
                    {
                        // The toggle starts checked only when stored arguments exist and their
                        // EnableInteraction is true; with none stored it starts off.
                        return UI.Label("Graph Interaction").Inline().AutoWidth(1).SetContent(UI.Toggle("Enabled", "Disabled")
                           .OnChange((s, e) =>
                           {
                               // The view arguments are kept as a JSON string. On the first toggle
                               // of an item without them, serialized default arguments are stored.
                               // They are then read back, changed, and written again only if
                               // EnableInteraction differs.
                               if (This.EndpointTypeViewArguments == null) This.EndpointTypeViewArguments = JsonConvert.SerializeObject(new GraphExplorerView.GraphExplorerViewArguments());

                               var args = JsonConvert.DeserializeObject<GraphExplorerView.GraphExplorerViewArguments>(This.EndpointTypeViewArguments);
                               if (args.EnableInteraction != s.IsChecked)
                               {
                                   args.EnableInteraction = s.IsChecked;
                                   This.EndpointTypeViewArguments = JsonConvert.SerializeObject(args);
                                   onChange();
                               }

                           })
                           .Checked(This.EndpointTypeViewArguments != null && JsonConvert.DeserializeObject<GraphExplorerView.GraphExplorerViewArguments>(This.EndpointTypeViewArguments).EnableInteraction)).AsTask();
                    }


                    return UI.Raw().AsTask();

                })
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;

            // Fetches the endpoints through the API and fills the dropdown with their paths. The
            // path equal to This.Endpoint is preselected, and choosing another path updates it.
            async Task PopulateEndpoints(Dropdown dropdown)
            {
                var endpoints = await Mosaik.API.Endpoints.List();
                dropdown.Items(endpoints.Endpoints.Select(e =>
                    UI.DropdownItem(e.EndpointPath)
                        .SelectedIf(e.EndpointPath == This.Endpoint)
                        .OnSelected((_) =>
                        {
                            if (This.Endpoint != e.EndpointPath)
                            {
                                This.Endpoint = e.EndpointPath;
                                onChange();
                            }
                        })
                ).ToArray());
            }
        }

        /// <summary>
        /// Edits which field is shown and how it is formatted. The field dropdown sets the name and
        /// the definition type. The stack below it holds format controls that depend on that type,
        /// so the stack is cleared and rebuilt whenever a different field is chosen.
        /// </summary>
        static IComponent RenderEditor(
            FieldContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var stack = UI.Stack(Tesserae.Stack.Orientation.Vertical);

            // Offers the schema's fields plus a Timestamp field of type Time, sorted by name.
            var selectField = UI.Dropdown().Items(
                schema.Fields.Concat(
                    new[] { new FieldDefinition("Field", "Timestamp", "Time") }
                ).OrderBy(fieldDefinition => fieldDefinition.Name).Select(fieldDefinition =>
                    UI.DropdownItem(fieldDefinition.Name)
                        .SelectedIf(This.FieldName == fieldDefinition.Name)
                        .OnSelected((a) =>
                        {
                            if (This.FieldName != fieldDefinition.Name)
                            {
                                // The field's type string is parsed case-insensitively into
                                // DefinitionType. If it does not parse, the choice leaves the item
                                // untouched and the format stack is not rebuilt.
                                if (Enum.TryParse(fieldDefinition.Type, true, out FieldContent.DefinitionType result))
                                {
                                    This.FieldName = fieldDefinition.Name;
                                    This.FieldDefinitionType = result;
                                    // The old format string may not suit the new type, so it is
                                    // cleared. No format option is then preselected, since none
                                    // has an empty value.
                                    This.StringFormat = "";

                                    stack.Clear();
                                    renderStackForCurrentFieldDefinitionType(stack);

                                    onChange();
                                }
                            }

                        })
                ).ToArray()
            );

            // First build of the format controls for the stored type.
            renderStackForCurrentFieldDefinitionType(stack);

            var rendered = EditorBlock("Field",
                selectField,
                stack
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;

            // Adds controls for This.FieldDefinitionType to the given stack: a format dropdown for
            // String, Number, Time and Bool, plus a unit text box for Number. None, and any other
            // value, adds nothing.
            void renderStackForCurrentFieldDefinitionType(Stack stackToAdd)
            {
                Dropdown.Item[] items = null;
                switch (This.FieldDefinitionType)
                {
                    case FieldContent.DefinitionType.String:
                        items = CreateStringFormatDropdownItems(This, onChange);
                        break;
                    case FieldContent.DefinitionType.Number:
                        items = CreateNumberFormatDropdownItems(This, onChange);

                        stackToAdd.Add(UI.Label("Text").Inline().AutoWidth(1).SetContent( //Add Suffix here
                            UI.TextBox("").SetPlaceholder("Enter a unit (optional)").SetText(This.Suffix).OnChange((tb, e) =>
                            {
                                // The unit is stored as Suffix and reported on each change.
                                This.Suffix = tb.Text;
                                onChange();
                            }))
                        );

                        break;
                    case FieldContent.DefinitionType.Time:
                        items = CreateTimeFormatDropdownItems(This, onChange);
                        break;
                    case FieldContent.DefinitionType.Bool:
                        items = CreateBooleanFormatDropdownItems(This, onChange);
                        break;
                    case FieldContent.DefinitionType.None:
                    default:
                        break;
                }

                // The dropdown is added only when there are items; each builder above returns at
                // least three.
                if(items is not null)
                {
                    if(items.Any())
                        stackToAdd.Add(UI.Dropdown().Items(items));
                }
            }
        }

        /// <summary>
        /// Format options for text fields; each value doubles as its label.
        /// </summary>
        static Dropdown.Item[] CreateStringFormatDropdownItems(FieldContent This, Action onChange)
        {
            return CreateFormatDropdownItems(This, onChange, new FormatOption("Text", null), new FormatOption("HTML", null), new FormatOption("Document", null));
        }

        /// <summary>
        /// Ten number formats, one for each count of decimal places from 0 to 9. The doubled braces
        /// give literal braces, so number 2 yields the value "{0:n2}" with the label "2".
        /// </summary>
        static Dropdown.Item[] CreateNumberFormatDropdownItems(FieldContent This, Action onChange)
        {
            return CreateFormatDropdownItems(This, onChange, Enumerable.Range(0, 10).Select(number =>
                new FormatOption($"{{0:n{number}}}", number.ToString())).ToArray());
        }

        /// <summary>
        /// Date formats stored as composite format strings on placeholder 0, each shown under a
        /// readable label.
        /// </summary>
        static Dropdown.Item[] CreateTimeFormatDropdownItems(FieldContent This, Action onChange)
        {
            return CreateFormatDropdownItems(This, onChange,
                new FormatOption("{0:MM/dd/yyyy}", "Month/Day/Year"),
                new FormatOption("{0:dd/MM/yyyy}", "Day/Month/Year"),
                new FormatOption("{0:MM/yyyy}", "Month/Year"),
                new FormatOption("{0:dddd}, {0:dd} of {0:MMMM}", "Day of week, Date of Month")
                );
        }
        /// <summary>
        /// Boolean display formats; as with strings, the value doubles as the label.
        /// </summary>
        static Dropdown.Item[] CreateBooleanFormatDropdownItems(FieldContent This, Action onChange)
        {
            return CreateFormatDropdownItems(This, onChange,
                new FormatOption("Yes / No", null),
                new FormatOption("True / False", null),
                new FormatOption("Available / Not Available", null)
                );
        }


        /// <summary>
        /// Turns each option into a dropdown item. It shows text, or value when text is null, and
        /// carries value as its data. It is preselected when its value equals This.StringFormat. On
        /// selection it writes its data back to StringFormat and calls onChange, with no comparison
        /// against the stored value.
        /// </summary>
        static Dropdown.Item[] CreateFormatDropdownItems(FieldContent This, Action onChange, params FormatOption[] items)
        {
            return items.Select(item =>
                UI.DropdownItem(item.text ?? item.value)
                    .SetData(item.value)
                    .SelectedIf(This.StringFormat == item.value)
                    .OnSelected((selectedItem) =>
                    {
                        This.StringFormat = (string)selectedItem.Data;
                        onChange();
                    })
            ).ToArray();
        }

        /// <summary>
        /// Edits an embedded graph view: whether interaction is enabled, which node and edge types
        /// it includes, and how many nodes it may show.
        /// </summary>
        static IComponent RenderEditor(
            GraphViewContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            // The observable yields the toggle's checked state; only a real change is written and
            // reported.
            var interaction = UI.Toggle("Enabled", "Disabled").Checked(This.EnableInteraction);
            interaction.AsObservable().Observe(enabled =>
            {
                if (This.EnableInteraction != enabled)
                {
                    This.EnableInteraction = enabled;
                    onChange();
                }
            });

            var nodeTypes = Mosaik.UI.NodeTypesMultiSelectDropdown(nodeTypes: null, initialSelection: This.NeighborTypes, includeEmpty: true);
            var edgeTypes = Mosaik.UI.EdgeTypesMultiSelectDropdown(edgeTypes: null, initialSelection: This.EdgeTypes);

            nodeTypes.AsObservable().Observe(sel =>
            {
                // Blank entries are dropped and the rest stored as an array, not as the joined
                // string used by the neighbor search editor.
                This.NeighborTypes = sel.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                onChange();
            });
            edgeTypes.AsObservable().Observe(sel =>
            {
                This.EdgeTypes = sel.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                onChange();
            });

            // Slider from 1 to 1000 in steps of 10, starting at the stored limit.
            var maxNodeInput = UI.Slider(This.LimitShownNodes, 1, 1000, 10).WS();
            var limitDislay = UI.TextBlock(This.LimitShownNodes.ToString()).Width(25.px());
            // Handle of the pending timeout, shared by all input events of this slider.
            double sliderDebouncer = 0;
            // Each input updates the item and the number beside the slider at once, but onChange
            // is debounced. Any pending call is cancelled and a new one is set 500 ms ahead.
            // Dragging through several values within half a second therefore reports one change,
            // half a second after the last move.
            maxNodeInput.OnInput((s, e) =>
            {
                This.LimitShownNodes = s.Value;
                limitDislay.Text = s.Value.ToString();

                H5.Core.dom.window.clearTimeout(sliderDebouncer);
                sliderDebouncer = H5.Core.dom.window.setTimeout((_) =>
                {
                    onChange();
                }, 500);
            });

            var rendered = EditorBlock("Graph View",
                UI.Label("Interaction").Inline().AutoWidth(1).SetContent(interaction),
                UI.Label("Node Types").Inline().AutoWidth(1).SetContent(nodeTypes),
                UI.Label("Edge Types").Inline().AutoWidth(1).SetContent(edgeTypes),
                UI.Label("Max Nodes").Inline().AutoWidth(1).SetContent(
                    UI.HStack().Children(maxNodeInput, limitDislay).WS()
                )
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits a label: its text, its layout, and one nested item shown as its content.
        /// </summary>
        static IComponent RenderEditor(
            LabelAndContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var obsContent = new SettableObservable<INodeRendererItem>(This.Content);
            // The layout can't be chosen in the full and summary views.
            bool lockRenderingOptions = renderingOn == RenderingLocationOption.FullView || renderingOn == RenderingLocationOption.SummeryView;

            Toggle inline = null;
            Toggle alignRight = null;
            if (!lockRenderingOptions)
            {
                inline = UI.Toggle("Inline label", "Break line");
                alignRight = UI.Toggle("Right Align", "Left Align");
                inline.Checked(This.IsInline);
                alignRight.Checked(This.IsAlignRight);
                inline.OnChange((t, _) =>
                {
                    if (This.IsInline != t.IsChecked)
                    {
                        This.IsInline = t.IsChecked;
                        onChange();
                    }
                });
                alignRight.OnChange((t, _) =>
                {
                    if (This.IsAlignRight != t.IsChecked)
                    {
                        This.IsAlignRight = t.IsChecked;
                        onChange();
                    }
                });

            }
            else
            {
                //Auto assign to inline
                This.IsInline = true;
                // Alignment is forced to the left along with the inline layout; both fixed values
                // are written to the item when the editor is built.
                This.IsAlignRight = false;
            }

            // When the layout is locked, an empty raw component takes the place of the two
            // toggles.
            IComponent displayOptions = lockRenderingOptions ? UI.Raw() : UI.Stack(Tesserae.Stack.Orientation.Vertical).Horizontal().WS().Children(inline, alignRight);

            var rendered = EditorBlock("Label",
                UI.Label("Label").Inline().AutoWidth(1).SetContent(
                    UI.TextBox("").SetPlaceholder("Enter Label Here").SetText(This.Text).OnChange((tb, e) =>
                    {
                        This.Text = tb.Text;
                        onChange();
                    })),
                displayOptions,
                UI.Defer(obsContent, content =>
                {
                    // Rebuilt each time obsContent is set. The row shows the current content's
                    // nested editor, if any, then a button to set or replace it. The button has a
                    // pen icon when content exists and a chevron when it does not.
                    var c = UI.HStack().WS();
                    if (content != null)
                    {
                        c.Add(content.RenderEditorForNestedItem(schema, renderingOn, onChange, onCustomise, This,
                            replacedWith => { This.Content = replacedWith; onChange(); }));
                    }

                    // Which item types may be chosen depends on the view: IHeaderLabelItem in the
                    // full view, ILabelItem elsewhere.
                    c.Add(renderingOn == RenderingLocationOption.FullView ? 
                        AddButtonFor<IHeaderLabelItem>("Set label content", content != null ? Icons.Pen : Icons.ChevronRight, newItem =>
                        {
                            // Setting the observable re-renders this row with the new item's
                            // editor.
                            obsContent.Value = newItem;
                            This.Content = newItem;
                            onChange();
                        })
                            :
                        AddButtonFor<ILabelItem>("Set label content", content != null ? Icons.Pen : Icons.ChevronRight, newItem =>
                        {
                            obsContent.Value = newItem;
                            This.Content = newItem;
                            onChange();
                        }));

                    return c.AsTask();
                })
            );

            onCustomise?.Invoke(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits a link: its title text and the schema field used as its source.
        /// </summary>
        static IComponent RenderEditor(
            LinkContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            // One item per schema field, sorted by name; unlike the field editor, no Timestamp
            // entry is added.
            var selectField = UI.Dropdown().Items(schema.Fields.OrderBy(f => f.Name).Select(f =>
                UI.DropdownItem(f.Name)
                    .SelectedIf(This.FieldName == f.Name)
                    .OnSelected((_) =>
                    {
                        if (This.FieldName != f.Name)
                        {
                            This.FieldName = f.Name;
                            onChange();
                        }
                    })
            ).ToArray());

            var rendered = EditorBlock("Link",
                UI.Label("Text").Inline().AutoWidth(1).SetContent(UI.TextBox("").SetPlaceholder("Enter Link Title Here").SetText(This.Title).OnChange((tb, e) =>
                {
                    This.Title = tb.Text;
                    onChange();
                })),
                UI.Label("Source Field").Inline().AutoWidth(1).SetContent(selectField)
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits links to neighbors with the same node and edge type dropdowns as the embedded
        /// neighbor editor. Cleared selections are stored as empty strings.
        /// </summary>
        static IComponent RenderEditor(
            NeighborsLinks This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            var nodeType = Mosaik.UI.NodeTypesSingleSelectDropdown(
                nodeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.NeighborType) ? default(string?) : This.NeighborType,
                includeEmpty: true
            );
            var edgeType = Mosaik.UI.EdgeTypesSingleSelectDropdown(
                edgeTypes: null,
                initialSelection: string.IsNullOrEmpty(This.EdgeType) ? default(string?) : This.EdgeType,
                includeEmpty: false
            );

            nodeType.AsObservable().Observe(sel =>
            {
                var value = sel.Value ?? "";
                if (This.NeighborType != value)
                {
                    This.NeighborType = value;
                    onChange();
                }
            });
            edgeType.AsObservable().Observe(sel =>
            {
                var value = sel.Value ?? "";
                if (This.EdgeType != value)
                {
                    This.EdgeType = value;
                    onChange();
                }
            });

            var rendered = EditorBlock("Links to Neighbors",
                UI.Label("Node Type").Inline().AutoWidth(1).SetContent(nodeType),
                UI.Label("Edge Type").Inline().AutoWidth(1).SetContent(edgeType)
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }

        /// <summary>
        /// Edits a text item and, outside the full view, whether it acts as a separator.
        /// </summary>
        static IComponent RenderEditor(
            PlainTextContent This,
            SchemaDefinition schema,
            RenderingLocationOption renderingOn,
            Action onChange,
            Action<INodeRendererItem, IComponent> onCustomise)
        {
            // In the full view the separator option is hidden.
            bool lockRenderingOptions = renderingOn == RenderingLocationOption.FullView;

            Toggle isSeperator = null;
            if (!lockRenderingOptions)
            {
                isSeperator = UI.Toggle();
                isSeperator.Checked(This.IsSeparator);
                isSeperator.OnChange((t, _) =>
                {
                    if (This.IsSeparator != t.IsChecked)
                    {
                        This.IsSeparator = t.IsChecked;
                        onChange();
                    }
                });
            }
            else
            {
                // Forced off when the editor is built in the full view.
                This.IsSeparator = false;
            }

            // When locked, an empty raw component stands in for the separator row.
            IComponent displayOptions = lockRenderingOptions ? UI.Raw() : UI.Label("Separator").Inline().AutoWidth(1).SetContent(isSeperator);

            var rendered = EditorBlock("Text",
                UI.Label("Text").Inline().AutoWidth(1).SetContent(
                    UI.TextBox("").SetPlaceholder("Enter Text Here").SetText(This.Text).OnChange((tb, e) =>
                    {
                        This.Text = tb.Text;
                        onChange();
                    })),
                displayOptions
            );

            if (onCustomise == null) return rendered;
            onCustomise(This, rendered);
            return rendered;
        }
    }
}
