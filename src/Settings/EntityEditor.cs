/*
 * Builds the settings UI that links a captured entity type to graph records. ShowFor opens a modal
 * with one or two tabs. The data linking tab loads the entity's rules from the NLP API and shows
 * each rule with toggles that save at once and a remove button, followed by a form that adds a new
 * rule. The search linking tab loads and saves a single target node type. After a change, each tab
 * reloads by refreshing its deferred builder, and the caller's refresh callback runs so that outer
 * lists can reload too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static Tesserae.UI;

namespace Mosaik.Settings
{
    /// <summary>
    /// Edits how a captured entity is linked: to which records of the graph it is linked when it
    /// is found in a text field (data linking), and to which records when it is found in a search
    /// query (search linking).
    /// </summary>
    public static class EntityEditor
    {
        /// <summary>
        /// Opens the entity's linking in a modal. With <paramref name="onlyForSearch"/> only the
        /// search linking is shown. <paramref name="refresh"/> runs when the modal closes.
        /// </summary>
        public static void ShowFor(EntityInfo entity, Action refresh, bool onlyForSearch)
        {
            var modal = Modal(TextBlock(T.t($"{entity.DisplayName} [{entity.Name}]")).SemiBold())
                .W(70.vw()).H(70.vh())
                .ShowCloseButton()
                .LightDismiss();
            // refresh runs on every close, whether the modal is closed with its button or
            // dismissed by clicking outside it.
            modal.OnHide(m => refresh?.Invoke());

            var pivot = Pivot().S();
            // The data linking tab is left out when only search linking is wanted. Each tab's
            // content is passed as a lambda for the pivot to call.
            if (!onlyForSearch)
                pivot.Pivot("data-linking", Mosaik.UI.PivotTitle(T.t("Data Linking")), () => CreateDataLinkingTab(entity, refresh, null));
            pivot.Pivot("search-linking", Mosaik.UI.PivotTitle(T.t("Search Linking")), () => CreateSearchLinkingTab(entity));

            modal.Content(pivot);
            modal.Show();
        }

        /// <summary>
        /// The data linking of an entity: each rule with its options and a remove button, and a
        /// form to add a rule. With <paramref name="nodeType"/> only rules that link to that node
        /// type are shown, and new rules link to it.
        /// </summary>
        public static IComponent CreateDataLinkingTab(EntityInfo entity, Action refresh, string nodeType)
        {
            // defer is declared before it is assigned so that handlers built inside its own
            // builder can call defer.Refresh() to reload the list from the server.
            IDefer defer = null;
            defer = Defer(async () =>
            {
                var all = await NLP.GetLinking(entity.Name);
                // With nodeType null every rule is kept. Otherwise only matching rules are kept:
                // for example, nodeType "Person" keeps rules that link to Person and hides rules
                // that link to Order.
                var links = all.Where(l => nodeType == null || l.NodeType == nodeType).ToArray();

                var stack = VStack().WS().PT(16);
                stack.Add(HorizontalSeparator(TextBlock(T.t($"How {entity.DisplayName} is linked to your data")).Secondary().SemiBold()).Left().PB(8));

                if (links.Length == 0)
                    stack.Add(TextBlock(T.t("No data linking configured")).Secondary().PB(16));

                foreach (var link in links)
                {
                    var ignoreCase = Toggle(T.t("Ignore case"), T.t("Match case")).Checked(link.IgnoreCase);
                    // Each toggle change updates the rule object in place and saves the whole
                    // rule. On failure the tab reloads, so the toggles show the stored values
                    // again.
                    ignoreCase.OnChange((tg, e) => UpdateLinkAsync(link, l => l.IgnoreCase = tg.IsChecked, () => defer.Refresh()).FireAndForget());

                    var addIfNotFound = Toggle(T.t("Add if not found"), T.t("Only link to existing")).Checked(link.AddIfNotFound);
                    addIfNotFound.OnChange((tg, e) => UpdateLinkAsync(link, l => l.AddIfNotFound = tg.IsChecked, () => defer.Refresh()).FireAndForget());

                    stack.Add(Card(VStack().WS().Children(
                        HStack().WS().AlignItemsCenter().Children(
                            TextBlock(T.t($"Found in {link.IndexOf?.NodeType} > {link.IndexOf?.FieldName}, linked to {link.NodeType}")).SemiBold().Grow(1),
                            Button(T.t("Remove")).SetIcon(UIcons.Trash).Danger().OnClickSpinWhile(async () =>
                            {
                                // The rule is removed by sending the whole rule object as the body
                                // of the delete request to nlp/linking.
                                await REQ.New("nlp", "linking").WithBody(link).DeleteAsync();
                                Toast().Success(T.t("Linking removed"));
                                // Both the caller and this tab reload so that the removed rule
                                // disappears everywhere.
                                refresh?.Invoke();
                                defer.Refresh();
                            })),
                        TextBlock(T.t($"Edges: {link.EdgeTypeToNode} / {link.EdgeTypeToEntity}")).XSmall().Secondary().PB(8),
                        HStack().Children(ignoreCase.PR(16), addIfNotFound))).Compact().PB(8));
                }

                // After a rule is added, both the caller and this tab reload, so the new rule
                // appears in the list above the form.
                stack.Add(CreateAddLinkForm(entity, nodeType, () =>
                {
                    refresh?.Invoke();
                    defer.Refresh();
                }));
                return stack;
            });
            return defer.WS();
        }

        /// <summary>
        /// change is applied before the save, so if SetLinking fails the local object already holds
        /// the new value; onFailure is then called to reload from the server.
        /// </summary>
        static async Task UpdateLinkAsync(LinkingInfo link, Action<LinkingInfo> change, Action onFailure)
        {
            try
            {
                change(link);
                await NLP.SetLinking(link);
                Toast().Success(T.t("Linking updated"));
            }
            catch (Exception e)
            {
                Toast().Error(T.t("Failed to update linking"), e.Message);
                onFailure();
            }
        }

        static IComponent CreateAddLinkForm(EntityInfo entity, string nodeType, Action onAdded)
        {
            // Every string field of every node schema is offered as a source, sorted by node type
            // and then field name. The type check ignores case, and fields with a null Type are
            // skipped. Each item's data joins the node type and field name with a newline, and the
            // two are split apart again when the rule is built.
            var sources = Dropdown().Items(SchemaManager.Nodes.Values
                .SelectMany(schema => schema.Fields.Where(f => (f.Type ?? "").ToLower() == "string").Select(f => (NodeType: schema.Name, FieldName: f.Name)))
                .OrderBy(e => e.NodeType).ThenBy(e => e.FieldName)
                .Select(e => DropdownItem($"{e.NodeType} > {e.FieldName}").SetData(e.NodeType + "\n" + e.FieldName))
                .ToArray());

            // When nodeType is given, its item is preselected, but the dropdown is then not shown
            // and nodeType is used directly.
            var targets = Dropdown().Items(SchemaManager.Nodes.Keys.OrderBy(k => k)
                .Select(k => DropdownItem(k).SetData(k).SelectedIf(k == nodeType))
                .ToArray());

            // The edge fields start with default names, which the user may change.
            var edgeToNode = TextBox("Mentions");
            var edgeToEntity = TextBox("MentionedIn");
            var ignoreCase = Toggle(T.t("Ignore case"), T.t("Match case")).Checked(true);
            var addIfNotFound = Toggle(T.t("Add if not found"), T.t("Only link to existing")).Checked(false);

            var btnAdd = Button(T.t("Add Linking")).Primary().SetIcon(UIcons.Link).OnClickSpinWhile(async () =>
            {
                var source = sources.AsObservable().Value.FirstOrDefault();
                // A fixed nodeType takes precedence over the dropdown. Otherwise the selected
                // item's data is used, or null when nothing is selected.
                var target = nodeType ?? (string)targets.AsObservable().Value.FirstOrDefault()?.Data;
                // Nothing is sent unless a source field, a target type and two non-blank edge
                // names are all present; otherwise a warning is shown.
                if (source == null || string.IsNullOrEmpty(target) || string.IsNullOrWhiteSpace(edgeToNode.Text) || string.IsNullOrWhiteSpace(edgeToEntity.Text))
                {
                    Toast().Warning(T.t("Choose the field the entity is found in, the node type to link to, and both edge names"));
                    return;
                }

                // Splits on the same newline used to join the values: parts[0] is the node type
                // and parts[1] is the field name.
                var parts = ((string)source.Data).Split('\n');
                // New rules are saved through the same SetLinking call used for updates, with the
                // edge names trimmed of surrounding spaces.
                await NLP.SetLinking(new LinkingInfo
                {
                    IndexOf = new NodeTypeAndField { NodeType = parts[0], FieldName = parts[1] },
                    EntityType = entity.Name,
                    NodeType = target,
                    EdgeTypeToNode = edgeToNode.Text.Trim(),
                    EdgeTypeToEntity = edgeToEntity.Text.Trim(),
                    IgnoreCase = ignoreCase.IsChecked,
                    AddIfNotFound = addIfNotFound.IsChecked,
                });
                Toast().Success(T.t("Linking added"));
                onAdded();
            });

            return VStack().WS().PT(16).Children(
                HorizontalSeparator(TextBlock(T.t("Add linking")).Secondary().SemiBold()).Left().PB(8),
                Label(T.t("Found in field")).Inline().AutoWidth(1, true).SetContent(sources),
                If(nodeType == null, Label(T.t("Link to node type")).Inline().AutoWidth(1, true).SetContent(targets)),
                Label(T.t("Edge to node")).Inline().AutoWidth(1, true).SetContent(edgeToNode),
                Label(T.t("Edge to entity")).Inline().AutoWidth(1, true).SetContent(edgeToEntity),
                Label(T.t("Letter case")).Inline().AutoWidth(1, true).SetContent(ignoreCase),
                Label(T.t("Missing nodes")).Inline().AutoWidth(1, true).SetContent(addIfNotFound),
                btnAdd);
        }

        /// <summary>The node type an entity found in a search query is linked to, if any.</summary>
        static IComponent CreateSearchLinkingTab(EntityInfo entity)
        {
            IDefer defer = null;
            defer = Defer(async () =>
            {
                var current = await NLP.GetSearchLinking(entity.Name);
                // A missing search linking and one with no node type both become an empty string,
                // which selects the (none) item below.
                var currentType = current?.NodeType ?? "";

                // The (none) item carries empty data; the other items list every node type in
                // alphabetical order, with the current one selected.
                var targets = Dropdown().Items(new[] { DropdownItem(T.t("(none)")).SetData("").SelectedIf(currentType == "") }
                    .Concat(SchemaManager.Nodes.Keys.OrderBy(k => k).Select(k => DropdownItem(k).SetData(k).SelectedIf(k == currentType)))
                    .ToArray());

                var btnSave = Button(T.t("Save")).Primary().SetIcon(UIcons.Save).OnClickSpinWhile(async () =>
                {
                    // With nothing selected, an empty nodeType is posted, the same as choosing
                    // (none).
                    var selected = (string)targets.AsObservable().Value.FirstOrDefault()?.Data ?? "";
                    await REQ.New("nlp", "search-linking", entity.Name).WithParameter("nodeType", selected).PostAsync();
                    Toast().Success(T.t("Search linking updated"));
                    // The reload updates the heading that names the current target.
                    defer.Refresh();
                });

                return VStack().WS().PT(16).Children(
                    TextBlock(string.IsNullOrEmpty(currentType)
                        ? T.t("No search linking configured")
                        : T.t($"Links to {currentType} for search query parsing")).SemiBold().PB(8),
                    Label(T.t("Link to node type")).Inline().AutoWidth(1, true).SetContent(targets),
                    btnSave);
            });
            return defer.WS();
        }
    }
}
