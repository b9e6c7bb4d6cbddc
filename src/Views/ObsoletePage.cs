/*
 * Shows a notice for a page that no longer exists, with buttons that navigate to the pages that
 * replaced it. When the route parameters carry a non-blank "from" value, the notice names that
 * page; otherwise it uses a generic sentence.
 */
using System;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Tesserae.UI;

namespace Mosaik.Views
{
    /// <summary>
    /// Where links to pages that no longer exist arrive: it says so and offers the pages that
    /// took their place.
    /// </summary>
    class ObsoletePage : IComponent
    {
        readonly IComponent _content;

        public ObsoletePage(Parameters state)
        {
            // A null parameter set, a missing "from" value, or one that is empty or only
            // whitespace all give null, which selects the generic text.
            var from = state != null && state.TryGetValue("from", out var f) && !string.IsNullOrWhiteSpace(f) ? f : null;

            // Each button only changes the hash route; the page holds no other state.
            _content = Mosaik.UI.CenteredCardWithBackground(
                VStack().WS().AlignItemsCenter().Children(
                    Icon(UIcons.TriangleWarning).PB(8),
                    TextBlock(T.t("This page is obsolete")).Large().SemiBold().PB(8),
                    TextBlock(from == null
                            ? T.t("The page you opened is no longer part of this version. Its settings have moved to the pages below.")
                            : T.t($"The page '{from}' is no longer part of this version. Its settings have moved to the pages below."))
                        .TextCenter().Secondary().PB(16),
                    HStack().Wrap().JustifyContent(ItemJustify.Center).Children(
                        Button(T.t("Data Hub")).SetIcon(UIcons.Box).OnClick(() => Router.Navigate("#/admin/data")),
                        Button(T.t("Search")).SetIcon(UIcons.Search).OnClick(() => Router.Navigate("#/admin/search")),
                        Button(T.t("Natural Language Processing")).SetIcon(UIcons.HeadSideBrain).OnClick(() => Router.Navigate("#/admin/settings/nlp")),
                        Button(T.t("Workspace Integrations")).SetIcon(UIcons.DataTransfer).OnClick(() => Router.Navigate("#/admin/workspace-integrations")),
                        Button(T.t("Tasks")).SetIcon(UIcons.Console).OnClick(() => Router.Navigate("#/admin/tasks")))));
        }

        public HTMLElement Render() => _content.Render();
    }
}
