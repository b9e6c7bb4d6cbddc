/*
 * Plain field-only shapes for one autocomplete entry and its optional markdown documentation, with
 * no logic of their own.
 */
using H5;
using Mosaik.Core;
using Mosaik.Schema;

namespace Mosaik.Helpers
{
    [ObjectLiteral]
    public class CompletionItem
    {
        public string detail;
        public string insertText;
        public string sortText;
        public CompletionItemKind kind;
        public string label;
        public IMarkdownString documentation;
        /// <summary>
        /// Carries the source suggestion alongside the display fields, so the entry can be traced
        /// back to it.
        /// </summary>
        public AutocompleteSuggestion suggestion;
        public bool preselect;
        public CompletionItemInsertTextRule insertTextRules;
    }

    [ObjectLiteral]
    public class IMarkdownString
    {
        public bool isTrusted;
        public string value;
    }
}
