/*
 * Wraps the server's synonym endpoints per language: searching a word's synonyms with a tolerance,
 * linking a word to another, and paging through linked word pairs with a filter.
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
    public static class Synonyms
    {
        /// <summary>A page of (word, linked word) pairs.</summary>
        public sealed class SynonymPairs
        {
            public (string, string)[] Results { get; set; } = new (string, string)[0];
        }

        public static Task<SynonymsSettingsSerializable> SearchSynonyms(Language language, string word, float tolerance)
        {
            // Tolerance is formatted with the invariant culture, so 0.5 is sent as "0.5" in every
            // locale and never as "0,5".
            return REQ.New("synonyms", language.ToString(), word).WithParameter("tolerance", tolerance.ToString(System.Globalization.CultureInfo.InvariantCulture)).GetAsync<SynonymsSettingsSerializable>();
        }

        public static Task PutSynonyms(Language language, string word, string wordToLink, SynonymsSettingsSerializable synonyms)
        {
            // A null wordToLink is sent as empty.
            return REQ.New("synonyms", language.ToString(), word).WithParameter("wordToLink", wordToLink ?? "").WithBody(synonyms).PutAsync();
        }

        public static async Task<SynonymPairs> FetchSynonyms(string filter, int skip, int take, Language language)
        {
            var pairs = await REQ.New("synonyms", language.ToString())
                                 .WithParameter("filter", filter ?? "")
                                 .WithParameter("skip", skip.ToString())
                                 .WithParameter("take", take.ToString())
                                 .GetAsync<SynonymPairs>() ?? new SynonymPairs();
            // A null reply and a null Results both end as an empty array, so callers can read
            // Results.Length directly.
            pairs.Results = pairs.Results ?? new (string, string)[0];
            return pairs;
        }
    }
}
