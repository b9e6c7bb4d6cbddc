using System;
using System.Collections.Generic;
using System.Linq;
using Tesserae;
using UID;

namespace Mosaik.Schema
{
    public enum SortModeEnum
    {
        Relevance,
        Ascending,
        Descending,
    }

    /// <summary>The text of a search.</summary>
    public class SearchQuery
    {
        public string Value { get; set; }

        public SearchQuery()
        {
        }

        public SearchQuery(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// A search as sent to the server: the query, the node types to show as facets first, the types to
    /// restrict to, fixed target UIDs, and the sort order. The fluent setters change this request and return it.
    /// </summary>
    public class SearchRequest
    {
        public SearchQuery Query { get; set; } = new SearchQuery("");

        public string[] BeforeTypesFacet { get; set; } = Array.Empty<string>();

        public string[] OnlyTypes { get; set; } = Array.Empty<string>();

        /// <summary>When set, only these nodes are searched.</summary>
        public UID128[] TargetUIDs { get; set; }

        /// <summary>When true the search shows no results without asking the server.</summary>
        public bool NoResults { get; set; }

        public SortModeEnum SortMode { get; set; } = SortModeEnum.Relevance;

        public int Skip { get; set; }

        public int Take { get; set; } = 50;

        public SearchRequest()
        {
        }

        public SearchRequest(string query)
        {
            Query = new SearchQuery(query ?? "");
        }

        public SearchRequest SetBeforeTypesFacet(params string[] nodeTypes)
        {
            BeforeTypesFacet = nodeTypes?.Where(t => !string.IsNullOrEmpty(t)).ToArray() ?? Array.Empty<string>();
            return this;
        }

        public SearchRequest SetBeforeTypesFacet(IEnumerable<string> nodeTypes) => SetBeforeTypesFacet(nodeTypes?.ToArray());

        public SearchRequest SetOnlyTypes(params string[] nodeTypes)
        {
            OnlyTypes = nodeTypes?.Where(t => !string.IsNullOrEmpty(t)).ToArray() ?? Array.Empty<string>();
            return this;
        }

        public SearchRequest SetOnlyTypes(IEnumerable<string> nodeTypes) => SetOnlyTypes(nodeTypes?.ToArray());

        public SearchRequest WithTargetUIDs(IEnumerable<UID128> uids)
        {
            TargetUIDs = uids?.ToArray();
            return this;
        }

        public SearchRequest MarkAsNoResultsIf(bool condition)
        {
            if (condition) NoResults = true;
            return this;
        }

        public SearchRequest WithSortMode(SortModeEnum sortMode)
        {
            SortMode = sortMode;
            return this;
        }

        public SearchRequest WithQuery(string query)
        {
            Query = new SearchQuery(query ?? "");
            return this;
        }
    }

    /// <summary>
    /// A search result shown as another component: Replacement is drawn in place of the result's own
    /// card (Original), which the replacement usually contains.
    /// </summary>
    public class ReplacedResult : IComponent
    {
        public IComponent Replacement { get; }

        public IComponent Original { get; }

        public ReplacedResult(IComponent replacement, IComponent original)
        {
            Replacement = replacement;
            Original = original;
        }

        public H5.Core.dom.HTMLElement Render() => (Replacement ?? Original).Render();
    }

    /// <summary>A rule that rewrites search text (plain or regular expression) before searching.</summary>
    public class ForcedSearchReplacement
    {
        public LanguageDTO Language { get; set; }

        public bool IsRegexPattern { get; set; }

        public bool IsCaseInsensitive { get; set; }

        public string Pattern { get; set; }

        public string Replacement { get; set; }

        public ForcedSearchReplacement Clone() => (ForcedSearchReplacement)MemberwiseClone();
    }

    /// <summary>The synonyms of one word as stored: chosen, linked, alternates, blocked, suggestions and users' votes.</summary>
    public class SynonymsSettingsSerializable
    {
        public string[] Synonyms { get; set; } = Array.Empty<string>();

        public string[] Linked { get; set; } = Array.Empty<string>();

        public string[] Alternates { get; set; } = Array.Empty<string>();

        public string[] Blocked { get; set; } = Array.Empty<string>();

        public SimilarToken[] Possible { get; set; } = Array.Empty<SimilarToken>();

        public Dictionary<string, int> UsersAlternates { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, int> UsersBlocked { get; set; } = new Dictionary<string, int>();

        public class SimilarToken
        {
            public string Value { get; set; }

            public float Score { get; set; }
        }
    }

    /// <summary>How a workspace source is shown; null DisplayName/ImageUrl reset to the defaults.</summary>
    public class SourceDisplaySetting
    {
        public string SourceName { get; set; }

        public string DisplayName { get; set; }

        public string ImageUrl { get; set; }
    }
}
