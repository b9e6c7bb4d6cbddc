/*
 * Builds an admin page listing node types under permission-scoped access and lets the user add
 * more. The node types are fetched from the server into an observable list, sorted by display
 * name, and shown in a searchable list. The add dialog receives a test for types already listed,
 * saves each chosen type, then reloads the list.
 */
using H5;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tesserae;
using Tesserae.HTML;
using static Mosaik.Settings.SchemaSelectors;
using Mosaik.Settings;
using static Mosaik.UI;
using static Tesserae.UI;
using static TNT.T;

using Mosaik.API;

namespace Mosaik.Views
{
    public sealed class AccessControlView
        : IComponent
    {
        readonly IComponent _content;

        public AccessControlView(Parameters state)
        {
            _content = HubStack(
                t("Access Control"),
                "#/admin/access-control",
                "#/admin/home").Section(CreateView());
        }

        IComponent CreateView()
        {
            var configuredNodeTypes = new ObservableList<SearchablePublicAccessNodeTypeConfig>();

            Func<Task> refreshIndexList = async () =>
            {
                var nodeTypesWithReadAccessForAll = await Nodes.GetPermissionScopedNodeTypes();

                // Clearing first makes each refresh replace the list; without it, every reload
                // would append duplicate entries.
                configuredNodeTypes.Clear();

                configuredNodeTypes.AddRange(nodeTypesWithReadAccessForAll
                    .OrderBy(n => NodeRenderer.GetDisplayName(n))
                    .Select(n => new SearchablePublicAccessNodeTypeConfig(n, true)));
            };

            // The first load is not awaited, so the list renders empty until the request
            // completes.
            refreshIndexList().FireAndForget();

            return SearchableList(configuredNodeTypes)
                .AfterSearchBox(
                    Button(t("Add more")).SetIcon(UIcons.Plus).OnClick(() => ShowAdd(configuredNodeTypes, refreshIndexList))
                );
        }

        void ShowAdd(ObservableList<SearchablePublicAccessNodeTypeConfig> saveViewsOf, Func<Task> refreshIndexList)
        {
            // The names are captured once, when the dialog opens, so later changes to the list are
            // not reflected in the test.
            var existing = new HashSet<string>(saveViewsOf.Value.Select(f => f.NodeType));

            ShowForNodes(s => existing.Contains(s.Name),
                t("Enable access control for:"),
                t("Control Access"),
                t("Public"),
                async (results) =>
                {
                    // Each save is awaited in turn, so the requests run one after another. If one
                    // throws, the remaining types and the refresh are skipped.
                    foreach (var s in results)
                    {
                        await Nodes.SetPermissionScopedNodeType(s.Name, true);
                    }

                    // Refresh view
                    await refreshIndexList();
                }
            );
        }

        public H5.Core.dom.HTMLElement Render() => _content.Render();
    }
}
