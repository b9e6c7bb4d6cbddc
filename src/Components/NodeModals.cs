/*
 * Provides three node UI helpers. NodePreview loads a node by UID when needed and shows its card
 * and sorted fields in a modal. NodeSelector edits an ObservableList of UIDs in place: search
 * results offer Add buttons and the selected list offers Remove buttons. Every change to the list
 * re-renders that list and re-runs the search, so the button states follow. PermissionModal builds
 * on NodeSelector to choose between public access and a list of teams and users, and hands the
 * result to a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components.Nodes;
using Mosaik.Schema;
using Tesserae;
using UID;
using HTMLElement = H5.Core.dom.HTMLElement;

namespace Mosaik.Components
{
    /// <summary>Shows a node in a modal: its card and its fields.</summary>
    public static class NodePreview
    {
        public static void For(UID128 uid)
        {
            // Errors and a null node end in a toast; a found node goes to the Node overload.
            async Task Load()
            {
                try
                {
                    var node = await API.Nodes.GetAsync(uid);
                    if (node == null)
                    {
                        Tesserae.UI.Toast().Error("Node not found");
                        return;
                    }
                    For(node);
                }
                catch (Exception e)
                {
                    Tesserae.UI.Toast().Error("Could not load node: " + e.Message);
                }
            }

            if (uid is null) return;
            // Runs without awaiting, so For returns before the node arrives.
            Load().FireAndForget();
        }

        public static void For(Node node)
        {
            if (node == null) return;

            var style = NodeRenderer.GetStyle(node.Type);
            // The card comes from the node type's renderer. The rows below list every field,
            // sorted by key, each with its value's text, or empty for null.
            var card = NodeRenderer.GetFor(node.Type).CompactView(node).Merge();

            var fields = Tesserae.UI.VStack().WS();
            foreach (var kv in (node.Fields ?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>()).OrderBy(kv => kv.Key))
            {
                fields.Add(Tesserae.UI.HStack().WS().Children(
                    Tesserae.UI.TextBlock(kv.Key + ":").SemiBold().PR(8),
                    Tesserae.UI.TextBlock(kv.Value?.ToString() ?? "")));
            }

            Tesserae.UI.Modal(Tesserae.UI.TextBlock(style.DisplayName).SemiBold())
                .Content(Tesserae.UI.VStack().WS().Children(card, fields))
                .LightDismiss()
                .ShowCloseButton()
                .Show();
        }

        internal static string LabelOf(Node node) => NodeLabels.Of(node);
    }

    /// <summary>
    /// Picks nodes (e.g. users and teams): the selected ones are listed with a remove button; a
    /// search over the given node types offers the others. The selection is the observable list
    /// passed in.
    /// </summary>
    public class NodeSelector : IComponent
    {
        private readonly ObservableList<UID128> _selected;
        private readonly HashSet<UID128> _hidden;
        /// <summary>
        /// Labels seen in search results, reused by the selected list so it fetches labels only for
        /// UIDs not yet seen.
        /// </summary>
        private readonly Dictionary<UID128, string> _labels = new Dictionary<UID128, string>();
        private readonly Raw _selectedList;
        private readonly SearchArea _search;
        private readonly Stack _root;

        /// <summary>
        /// No type restriction, nothing hidden, several nodes allowed.
        /// </summary>
        public NodeSelector(ObservableList<UID128> selected)
            : this(selected, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<UID128>(), true, "Selected", "None", "Available", "")
        {
        }

        /// <param name="selected">The selection, changed in place.</param>
        /// <param name="searchNodeTypes">The node types offered (all when empty).</param>
        /// <param name="displayNodeTypes">The node types the selected ones belong to (for labels).</param>
        /// <param name="hidden">Nodes never shown (e.g. the Public group).</param>
        /// <param name="allowMultiple">More than one node can be selected.</param>
        public NodeSelector(ObservableList<UID128> selected, string[] searchNodeTypes, string[] displayNodeTypes, UID128[] hidden, bool allowMultiple, string selectedTitle, string emptyMessage, string availableTitle, string restrictionLabel)
        {
            _selected = selected ?? new ObservableList<UID128>();
            _hidden = new HashSet<UID128>(hidden ?? Array.Empty<UID128>());
            _selectedList = Tesserae.UI.Raw();

            var types = searchNodeTypes ?? Array.Empty<string>();
            _search = new SearchArea(false)
                .OnSearch(sr =>
                {
                    // The type facet is set only when types were given, so an empty array leaves
                    // the search open to all types.
                    if (types.Length > 0) sr.SetBeforeTypesFacet(types);
                })
                .WithItemCommands(item =>
                {
                    // Hidden nodes get no command.
                    if (_hidden.Contains(item.Node.UID)) return null;
                    _labels[item.Node.UID] = NodePreview.LabelOf(item.Node);
                    var isSelected = _selected.Contains(item.Node.UID);
                    return Tesserae.UI.Button(isSelected ? "Selected" : "Add")
                        .Disabled(isSelected)
                        .OnClick(() =>
                        {
                            // Checked again at click time because the button reflects the
                            // selection at the moment the results were drawn. In single mode the
                            // old choice is cleared first, e.g. selecting B with A chosen leaves
                            // only B.
                            if (_selected.Contains(item.Node.UID)) return;
                            if (!allowMultiple) _selected.Clear();
                            _selected.Add(item.Node.UID);
                        });
                });

            // Draws the selected list now and after each change.
            _selected.Observe(_ => RenderSelected(selectedTitle, emptyMessage));

            // The Add buttons of the results follow the selection.
            _selected.ObserveFutureChanges(_ => _search.TriggerSearch());

            _root = Tesserae.UI.VStack().WS().Children(
                _selectedList,
                Tesserae.UI.TextBlock(availableTitle ?? "").SemiBold().PT(8),
                _search);
        }

        private void RenderSelected(string title, string emptyMessage)
        {
            var stack = Tesserae.UI.VStack().WS().Children(Tesserae.UI.TextBlock(title ?? "").SemiBold());
            // Hidden UIDs stay in the list but are never shown; the empty message appears when
            // only hidden ones remain.
            var visible = _selected.Where(u => !_hidden.Contains(u)).ToArray();

            if (visible.Length == 0)
            {
                stack.Add(Tesserae.UI.TextBlock(emptyMessage ?? "").Secondary());
            }

            foreach (var uid in visible)
            {
                // Copied for the Remove closure.
                var local = uid;
                var label = Tesserae.UI.TextBlock(_labels.TryGetValue(uid, out var l) ? l : uid.ToString());
                // The UID text shows until the fetched label replaces it.
                if (!_labels.ContainsKey(uid)) LoadLabelAsync(uid, label).FireAndForget();
                stack.Add(Tesserae.UI.HStack().WS().AlignItemsCenter().Children(
                    label.Grow(1),
                    Tesserae.UI.Button("Remove").OnClick(() => _selected.Remove(local))));
            }

            _selectedList.Content(stack);
        }

        private async Task LoadLabelAsync(UID128 uid, TextBlock label)
        {
            try
            {
                var node = await API.Nodes.GetAsync(uid);
                var text = NodePreview.LabelOf(node);
                // Stored so later renders reuse it instead of fetching again.
                _labels[uid] = text;
                label.Text = text;
            }
            catch
            {
                // The UID stays as the label.
            }
        }

        /// <summary>
        /// Show and Collapse toggle the root's CSS display, keeping the component and its state.
        /// </summary>
        public void Show() => _root.Render().style.display = "";

        public void Collapse() => _root.Render().style.display = "none";

        public HTMLElement Render() => _root.Render();
    }

    /// <summary>Edits who may see something: public, or a list of teams and users.</summary>
    public static class PermissionModal
    {
        /// <summary>
        /// E.g. no members, or [Public, A], count as public; [A] alone does not.
        /// </summary>
        public static bool IsPublic(ReadOnlyArray<UID128> members)
            => members == null || members.Length == 0 || members.Contains(_AccessGroupRenderer.Public);

        /// <summary>Shows the current members; Save hands the new member list to onSave.</summary>
        public static void ShowPermissionModal(Node[] currentMembers, Func<ReadOnlyArray<UID128>, Task> onSave)
        {
            var members = (currentMembers ?? Array.Empty<Node>()).Where(n => n != null).Select(n => n.UID).ToArray();
            var isPublic = IsPublic(new ReadOnlyArray<UID128>(members));

            // Public is removed from the editable selection and also passed as hidden, so it
            // cannot appear or be added through the selector.
            var selection = new ObservableList<UID128>(members.Where(u => u != _AccessGroupRenderer.Public).ToArray());
            var selector = new NodeSelector(selection, new[] { "_AccessGroup", "_User" }, new[] { "_AccessGroup", "_User" },
                new[] { _AccessGroupRenderer.Public }, true, "Teams and Users with access", "No-one", "Available Teams and Users", "");

            var toggle = Tesserae.UI.Toggle("Public Access", "Restricted Access").Checked(isPublic);
            // Checked means public; the selector is hidden then, since its list is ignored on
            // save.
            toggle.OnChange((t, _) =>
            {
                if (t.IsChecked) selector.Collapse();
                else selector.Show();
            });
            if (isPublic) selector.Collapse();

            // Declared first so the Save and Cancel handlers can refer to the modal assigned
            // below; they run only after it is set.
            Modal modal = null;
            var save = Tesserae.UI.Button("Save").Primary();
            save.OnClickSpinWhile(async () =>
            {
                // Public saves only the Public group and drops the chosen members; restricted
                // saves the current selection.
                var result = toggle.IsChecked
                    ? new ReadOnlyArray<UID128>(new[] { _AccessGroupRenderer.Public })
                    : new ReadOnlyArray<UID128>(selection.ToArray());
                // The modal closes before onSave is awaited, so a failing save runs after the
                // dialog is gone.
                modal.Hide();
                if (onSave != null) await onSave(result);
            });

            modal = Tesserae.UI.Modal(Tesserae.UI.TextBlock("Permissions").SemiBold())
                .Content(Tesserae.UI.VStack().WS().Children(toggle, selector))
                .SetFooterCommands(Tesserae.UI.Button("Cancel").OnClick(() => modal.Hide()), save)
                .LightDismiss();
            modal.Show();
        }
    }
}
