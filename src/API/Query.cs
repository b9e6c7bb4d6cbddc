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
    public static class Query
    {
        /// <summary>The total number of nodes the query matches, and the UIDs of the page asked for.</summary>
        public sealed class UIDsResult
        {
            public int Count { get; set; }
            public UID128[] UIDs { get; set; } = new UID128[0];
        }

        /// <summary>What is sent to the server: the node type, optionally a set of keys, and the page.</summary>
        public sealed class QueryRequest
        {
            public string NodeType { get; set; }
            public string[] Keys { get; set; }
            public int Skip { get; set; }
            public int? Take { get; set; }
        }

        /// <summary>A graph query over the nodes of one type, read a page at a time.</summary>
        public sealed class QueryBuilder
        {
            private readonly QueryRequest _request;

            internal QueryBuilder(string nodeType, string[] keys)
            {
                _request = new QueryRequest { NodeType = nodeType, Keys = keys };
            }

            public QueryBuilder Skip(int skip)
            {
                _request.Skip = skip;
                return this;
            }

            public QueryBuilder Take(int take)
            {
                _request.Take = take;
                return this;
            }

            public async Task<UIDsResult> GetUIDsAsync()
            {
                return await REQ.New("query", "start-at", "uids").WithBody(_request).PostAsync<UIDsResult>() ?? new UIDsResult();
            }

            public async Task<Results> GetAsync()
            {
                return await REQ.New("query", "start-at", "nodes").WithBody(_request).PostAsync<Results>() ?? new Results();
            }
        }

        public static QueryBuilder StartAt(string nodeType)
        {
            return new QueryBuilder(nodeType, null);
        }

        public static QueryBuilder StartAt(string nodeType, string[] keys)
        {
            return new QueryBuilder(nodeType, keys ?? new string[0]);
        }
    }
}
