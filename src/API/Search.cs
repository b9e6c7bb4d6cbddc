/*
 * Wraps the server's search endpoints: facet settings, node types with facet inferencing, search
 * parameters, forced replacements, pinned results, query parsing and a UID-only search. Requests
 * are built with REQ.New. Reads that return arrays or settings replace a null reply, and
 * GetOnlyFacetSettings also replaces each null array inside it, so callers get empty collections
 * instead of null. The nested classes are the reply shapes for facet settings and parsed queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class Search
    {
        /// <summary>The facet options of the search page; every array is present (empty when unset).</summary>
        public sealed class FacetSettings
        {
            public string[] DefaultIgnoreTypes { get; set; } = new string[0];
            public string[] DefaultRelatedFacets { get; set; } = new string[0];
            public string[] SaveViewsOf { get; set; } = new string[0];
            public string[] ExcludedFromTimestamp { get; set; } = new string[0];
        }

        /// <summary>What the server understood of a query.</summary>
        public sealed class ParsedQuery
        {
            /// <summary>
            /// May be null when the reply has no synonyms part; nothing here fills it in.
            /// </summary>
            public ParsedSynonyms Synonyms { get; set; }
        }

        public sealed class ParsedSynonyms
        {
            /// <summary>
            /// Keyed by string, each entry holding scored values; starts empty.
            /// </summary>
            public Dictionary<string, SynonymScore[]> Synonyms { get; set; } = new Dictionary<string, SynonymScore[]>();
        }

        public sealed class SynonymScore
        {
            public string Value { get; set; }
            public float Score { get; set; }
        }

        public static async Task<FacetSettings> GetOnlyFacetSettings()
        {
            var settings = await REQ.New("search", "facet-settings").GetAsync<FacetSettings>() ?? new FacetSettings();
            // A reply can carry explicit nulls that replace the initializers, so each array is
            // reset to empty. E.g. a reply with only DefaultIgnoreTypes set still returns empty
            // arrays for the other three.
            settings.DefaultIgnoreTypes = settings.DefaultIgnoreTypes ?? new string[0];
            settings.DefaultRelatedFacets = settings.DefaultRelatedFacets ?? new string[0];
            settings.SaveViewsOf = settings.SaveViewsOf ?? new string[0];
            settings.ExcludedFromTimestamp = settings.ExcludedFromTimestamp ?? new string[0];
            return settings;
        }

        public static Task SetFacetSettings(FacetSettings settings)
        {
            return REQ.New("search", "facet-settings").WithBody(settings).PostAsync();
        }

        public static async Task<IEnumerable<string>> GetNodeTypesEnabledForInferencingForFacets()
        {
            return await REQ.New("search", "inferencing-for-facets").GetAsync<string[]>() ?? new string[0];
        }

        public static Task EnableInferencingForFacetsForNodeType(string nodeType)
        {
            // Enabling uses PUT and disabling uses DELETE on the same path, both with the node
            // type as the last segment.
            return REQ.New("search", "inferencing-for-facets", nodeType).PutAsync();
        }

        public static Task DisableInferencingForFacetsForNodeType(string nodeType)
        {
            return REQ.New("search", "inferencing-for-facets", nodeType).DeleteAsync();
        }

        public static Task<SettingsHolder> GetSearchParameters()
        {
            return REQ.New("search", "parameters").GetAsync<SettingsHolder>();
        }

        public static Task SetSearchParameters(SettingsHolder settings)
        {
            return REQ.New("search", "parameters").WithBody(settings).PostAsync();
        }

        public static async Task<IEnumerable<ForcedSearchReplacement>> GetSearchReplacements()
        {
            return await REQ.New("search", "replacements").GetAsync<ForcedSearchReplacement[]>() ?? new ForcedSearchReplacement[0];
        }

        public static Task AddSearchReplacement(ForcedSearchReplacement replacement)
        {
            return REQ.New("search", "replacements").WithBody(replacement).PutAsync();
        }

        public static Task DeleteReplacement(ForcedSearchReplacement replacement)
        {
            // The replacement to remove goes in the body of the DELETE, not in the path.
            return REQ.New("search", "replacements").WithBody(replacement).DeleteAsync();
        }

        public static Task<Results> GetPinnedResults()
        {
            return REQ.New("search", "pinned").GetAsync<Results>();
        }

        public static Task DeletePinnedResult(UID128 pinnedNodeUID)
        {
            return REQ.New("search", "pinned", pinnedNodeUID).DeleteAsync();
        }

        public static Task<ParsedQuery> ParseAsync(SearchRequest request)
        {
            return REQ.New("search", "parse").WithBody(request).PostAsync<ParsedQuery>();
        }

        public static async Task<IEnumerable<UID128>> SearchAndReturnUIDsAsync(SearchRequest request, int skip, int take)
        {
            // skip and take go as parameters and the request goes as the body, e.g. skip 20 with
            // take 10 asks for the third page of ten. A null reply gives an empty sequence.
            var uids = await REQ.New("search", "uids").WithParameter("skip", skip.ToString()).WithParameter("take", take.ToString()).WithBody(request).PostAsync<UID128[]>();
            return uids ?? new UID128[0];
        }
    }
}
