/*
 * Wraps the server's node endpoints as static async calls. Each method builds a request with
 * REQ.New from path segments, adds query parameters or a JSON body, and sends it with the matching
 * verb. Reads return the deserialized result. The owner and permission-scope reads replace a
 * missing reply with empty values, so callers never get null arrays. OwnersWire is the shape
 * received, and GetOwners copies it into the public OwnerDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Mosaik.Schema.DataImport;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class Nodes
    {
        /// <summary>Who may see a node: everyone (public node type) or its owners (users and teams).</summary>
        public sealed class OwnerDetails
        {
            public bool IsPublicAccessNodeType { get; set; }
            /// <summary>
            /// Starts as an empty array, so a new instance never holds null Owners.
            /// </summary>
            public ReadOnlyArray<UID128> Owners { get; set; } = new ReadOnlyArray<UID128>(new UID128[0]);
        }

        /// <summary>
        /// The reply shape of the owners endpoint, with a plain array that GetOwners wraps into
        /// OwnerDetails.
        /// </summary>
        private sealed class OwnersWire
        {
            public bool IsPublicAccessNodeType { get; set; }
            public UID128[] Owners { get; set; }
        }

        public static Task<Node> GetAsync(UID128 uid)
        {
            return REQ.New("nodes", uid).GetAsync<Node>();
        }

        /// <summary>Writes the given fields (field name to value) of the node.</summary>
        public static Task UpdateAsync(UID128 uid, object fields)
        {
            // fields goes out as the request body unchanged; nothing here checks its shape.
            return REQ.New("nodes", uid).WithBody(fields).PostAsync();
        }

        public static Task<ImportResponse> ImportNodes(NodesData data)
        {
            return REQ.New("nodes", "import").WithBody(data).PostAsync<ImportResponse>();
        }

        public static Task<AliasesList> ListAliases(UID128 nodeUID)
        {
            return REQ.New("nodes", nodeUID, "aliases").GetAsync<AliasesList>();
        }

        public static Task AddAlias(UID128 nodeUID, string alias, Language language, bool ignoreCase)
        {
            // A null alias is sent as an empty string. language and ignoreCase go as their
            // ToString text, e.g. true becomes "True".
            return REQ.New("nodes", nodeUID, "aliases")
                      .WithParameter("alias", alias ?? "")
                      .WithParameter("language", language.ToString())
                      .WithParameter("ignoreCase", ignoreCase.ToString())
                      .PutAsync();
        }

        public static Task DeleteAlias(UID128 nodeUID, UID128 aliasUID, string alias, Language language, bool ignoreCase)
        {
            // Besides the alias UID in the path, the alias text, language and case flag are sent
            // again as parameters, with null text sent as empty.
            return REQ.New("nodes", nodeUID, "aliases", aliasUID)
                      .WithParameter("alias", alias ?? "")
                      .WithParameter("language", language.ToString())
                      .WithParameter("ignoreCase", ignoreCase.ToString())
                      .DeleteAsync();
        }

        public static Task<ImportResponse> AddAliases(AddAliasesRequest request)
        {
            return REQ.New("nodes", "aliases", "add").WithBody(request).PostAsync<ImportResponse>();
        }

        /// <summary>Downloads the keys and aliases of a node type as a CSV file.</summary>
        public static Task DownloadAliasesForNodeType(GetAliasesForNodeTypeRequest request)
        {
            // The download file is named after the request's node type, e.g. NodeType "Person"
            // gives "Person-aliases.csv". A null request or node type gives "aliases-aliases.csv".
            return REQ.New("nodes", "aliases", "download").WithBody(request).TryToDownloadViaPostAsync((request?.NodeType ?? "aliases") + "-aliases.csv");
        }

        public static Task<AddEdgesResponse> AddEdges(AddEdgesRequest request)
        {
            return REQ.New("nodes", "edges", "add").WithBody(request).PostAsync<AddEdgesResponse>();
        }

        public static Task MergeAsAliases(MergeNodesRequest request)
        {
            return REQ.New("nodes", "merge-as-aliases").WithBody(request).PostAsync();
        }

        public static Task<NodeNeighborsSummary> GetNodesNeighborsSummary(UID128[] uids)
        {
            // A null array is sent as an empty one, so the body is always a JSON array.
            return REQ.New("nodes", "neighbors-summary").WithBody(uids ?? new UID128[0]).PostAsync<NodeNeighborsSummary>();
        }

        public static async Task<OwnerDetails> GetOwners(UID128 nodeUID)
        {
            // A null reply yields IsPublicAccessNodeType false and no owners.
            var wire = await REQ.New("nodes", nodeUID, "owners").GetAsync<OwnersWire>();
            return new OwnerDetails
            {
                IsPublicAccessNodeType = wire?.IsPublicAccessNodeType ?? false,
                Owners = new ReadOnlyArray<UID128>(wire?.Owners ?? new UID128[0])
            };
        }

        public static Task SetOwners(UID128 nodeUID, bool isPublic, UID128[] owners)
        {
            // isPublic goes as a parameter and the owner list as the body, with null sent as an
            // empty array.
            return REQ.New("nodes", nodeUID, "owners").WithParameter("isPublic", isPublic.ToString()).WithBody(owners ?? new UID128[0]).PostAsync();
        }

        public static async Task<IEnumerable<string>> GetPermissionScopedNodeTypes()
        {
            // A null reply becomes an empty sequence.
            return await REQ.New("nodes", "permission-scoped-types").GetAsync<string[]>() ?? new string[0];
        }

        public static Task SetPermissionScopedNodeType(string nodeType, bool enabled)
        {
            return REQ.New("nodes", "permission-scoped-types", nodeType).WithParameter("enabled", enabled.ToString()).PostAsync();
        }
    }
}
