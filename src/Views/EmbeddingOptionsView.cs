/*
 * Fetches the list of available embedding indexes from the server and shows it as a page of links,
 * one per node type and index, each pointing at a route that carries both the node type and the
 * index UID. ViewAsync builds the component and passes it to the app shell under a fixed title. If
 * the fetch throws, an error alert is shown and the container passed on is null.
 */
using H5;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using static H5.Core.dom;
using static Mosaik.Helpers.StringHelpers;

namespace Mosaik.Views
{
    public sealed class EmbeddingOptionsView
    {
        public static async Task ViewAsync()
        {
            var view = new EmbeddingOptionsView();
            var container = await view.CreateViewAsync();
            App.ShowDefault(container, "Embeddings Selection");
        }

        private EmbeddingOptionsView()
        {
        }

        /// <summary>
        /// Shape the server's "embeddings/available" response is read into. Each entry becomes one
        /// link on the page.
        /// </summary>
        class EmbeddingOption
        {
            public string NodeType { get; set; }
            public UID.UID64 IndexUID { get; set; }
            public string Tag { get; set; }
            public IndexTypes Type { get; set; }

            public override string ToString()
            {
                // Link text is built from the index type's name (run through
                // InsertSpaceBeforeUpperCase), then the node type and the tag in brackets.
                return $"{InsertSpaceBeforeUpperCase(Type.ToString())} for {NodeType} [tag: {Tag}]";
            }
        }

        private async Task<IComponent> CreateViewAsync()
        {
            EmbeddingOption[] options;

            try
            {
                // Any exception from the request ends here, and the view returns null instead of a
                // partial page.
                options = await REQ.New("embeddings", "available").GetAsync<EmbeddingOption[]>();
            }
            catch
            {
                Components.Alert.Error("Error", "Error loading embedding options from server - try again later!");
                return null;
            }

            // An empty options array shows a single message in place of the link list, so the page
            // is never blank below its heading.
            var content = Tesserae.UI.Raw(Tesserae.UI.Div(
                Tesserae.UI._("p-2 pl-3 h-100"),
                Tesserae.UI.Div(
                    Tesserae.UI._("font-weight-bold pl-1 pt-3 text-muted text-uppercase"),
                    Tesserae.UI.Span(Tesserae.UI._(text: "Nodes and fields with embeddings"))
                ),
                Tesserae.UI.Div(
                    Tesserae.UI._(styles: s => { s.lineHeight = "1.8"; s.padding = "0.5rem"; }),
                    options.Any()
                        ? Tesserae.UI.Div(
                            Tesserae.UI._(),
                            options.Select(option =>
                            {
                                // Both route segments are URI-encoded, so a node type or UID
                                // string with a slash or other reserved character stays inside its
                                // own segment of the hash route.
                                var anchor = $"#/embedding/{Script.EncodeURIComponent(option.NodeType)}/{Script.EncodeURIComponent((string)option.IndexUID)}";

                                return Tesserae.UI.A(
                                    Tesserae.UI._(href: anchor, text: option.ToString(), styles: s => s.display = "block")
                                );
                            }
                        ).ToArray()
                        )
                        : Tesserae.UI.Div(
                            Tesserae.UI._(text: "No node types support embeddings")
                        )
                )));

            return content;
        }
    }
}
