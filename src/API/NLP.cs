/*
 * Client calls for the NLP setup: pipelines and their models, where pipelines are registered
 * (files, search, node fields), spotter and pattern models, entity linking, and reparsing.
 * Pipeline-scoped calls put the pipeline UID in the path, using PUT to attach and DELETE to detach
 * on the same path. Test calls return a ParsedDocument whose tokens and entities carry Begin and
 * End positions. GetSuggestedNameForNewPipeline is the only method that works locally, deriving a
 * free name from pipelines already fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components.NLP.PatternSpotter;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class NLP
    {
        /// <summary>A text as the NLP pipeline parsed it: its tokens and the entities found in it.</summary>
        public sealed class ParsedDocument
        {
            public string Text { get; set; }
            public string Language { get; set; }
            /// <summary>
            /// Tokens and Entities start empty, so a document built without them can be looped over
            /// without a null check.
            /// </summary>
            public ParsedToken[] Tokens { get; set; } = new ParsedToken[0];
            public ParsedEntity[] Entities { get; set; } = new ParsedEntity[0];
        }

        public sealed class ParsedToken
        {
            public string Value { get; set; }
            public int Begin { get; set; }
            public int End { get; set; }
        }

        public sealed class ParsedEntity
        {
            public string Value { get; set; }
            public string EntityType { get; set; }
            public UID128 UID { get; set; }
            public bool IsNewEntity { get; set; }
            public int Begin { get; set; }
            public int End { get; set; }
        }

        public static async Task<ReadOnlyArray<PipelineInfo>> GetPipelines()
        {
            // A null answer becomes an empty ReadOnlyArray; GetModels and GetEntities follow the
            // same pattern.
            var pipelines = await REQ.New("nlp", "pipelines").GetAsync<PipelineInfo[]>();
            return new ReadOnlyArray<PipelineInfo>(pipelines ?? new PipelineInfo[0]);
        }

        public static Task<PipelineInfo> GetPipeline(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID).GetAsync<PipelineInfo>();
        }

        public static Task CreatePipeline(Language language, string name, bool isForSearch)
        {
            // The language goes into the path by its ToString name; name and isForSearch travel as
            // parameters, with a null name sent empty.
            return REQ.New("nlp", "pipelines", "new", language.ToString()).WithParameter("name", name ?? "").WithParameter("isForSearch", isForSearch.ToString()).PostAsync();
        }

        public static Task DeletePipeline(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID).DeleteAsync();
        }

        /// <summary>A name for a new pipeline that no existing pipeline has, e.g. "English Search Pipeline 2".</summary>
        public static string GetSuggestedNameForNewPipeline(IReadOnlyList<PipelineInfo> existing, Language language, bool isForSearch)
        {
            // The base name joins the language name with Search or Data; for example, English with
            // isForSearch true gives "English Search Pipeline".
            var baseName = $"{language} {(isForSearch ? "Search" : "Data")} Pipeline";
            // Names compare ignoring case and null names count as empty, so "english search
            // pipeline" already blocks the base name.
            var names = new HashSet<string>((existing ?? new PipelineInfo[0]).Select(p => p.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(baseName)) return baseName;
            // Numbering starts at 2 and stops at the first free suffix: with the base and "... 2"
            // taken it returns "... 3", while with the base and "... 3" taken it returns "... 2".
            var n = 2;
            while (names.Contains($"{baseName} {n}")) n++;
            return $"{baseName} {n}";
        }

        public static Task AddModelToPipeline(UID128 pipelineUID, UID128 modelUID)
        {
            // Attaching is a PUT and detaching a DELETE on the same path; the file, search and
            // node registrations below follow this pairing.
            return REQ.New("nlp", "pipelines", pipelineUID, "models", modelUID).PutAsync();
        }

        public static Task RemoveModelFromPipeline(UID128 pipelineUID, UID128 modelUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "models", modelUID).DeleteAsync();
        }

        public static Task RegisterForFiles(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "files").PutAsync();
        }

        public static Task UnregisterForFiles(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "files").DeleteAsync();
        }

        public static Task RegisterForSearch(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "search").PutAsync();
        }

        public static Task UnregisterForSearch(UID128 pipelineUID)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "search").DeleteAsync();
        }

        public static Task RegisterForNodeAndField(UID128 pipelineUID, string nodeType, string fieldName)
        {
            // Node-field registration names its target by parameters, not path, so the register
            // and unregister pair differs only in nodeType and fieldName.
            return REQ.New("nlp", "pipelines", pipelineUID, "nodes").WithParameter("nodeType", nodeType ?? "").WithParameter("fieldName", fieldName ?? "").PutAsync();
        }

        public static Task UnregisterForNodeAndField(UID128 pipelineUID, string nodeType, string fieldName)
        {
            return REQ.New("nlp", "pipelines", pipelineUID, "nodes").WithParameter("nodeType", nodeType ?? "").WithParameter("fieldName", fieldName ?? "").DeleteAsync();
        }

        public static async Task<IEnumerable<NodeTypeAndField>> GetPossibleTargets()
        {
            // A null answer becomes an empty array, returned as IEnumerable.
            return await REQ.New("nlp", "possible-targets").GetAsync<NodeTypeAndField[]>() ?? new NodeTypeAndField[0];
        }

        public static Task ConfigureDefaultsForLanguage(Language language)
        {
            return REQ.New("nlp", "configure-defaults", language.ToString()).PostAsync();
        }

        public static async Task<ReadOnlyArray<ModelInfo>> GetModels()
        {
            var models = await REQ.New("nlp", "models").GetAsync<ModelInfo[]>();
            return new ReadOnlyArray<ModelInfo>(models ?? new ModelInfo[0]);
        }

        public static async Task<ReadOnlyArray<EntityInfo>> GetEntities()
        {
            var entities = await REQ.New("nlp", "entities").GetAsync<EntityInfo[]>();
            return new ReadOnlyArray<EntityInfo>(entities ?? new EntityInfo[0]);
        }

        public static Task<UID128> CreateSpotterModel(SpotterFromGraphInfo definition)
        {
            // Returns the UID128 the POST answers with; the two pattern spotter creators below do
            // the same.
            return REQ.New("nlp", "models", "spotter").WithBody(definition).PostAsync<UID128>();
        }

        public static Task<UID128> CreatePatternSpotterModel(string entityName, Language language)
        {
            return REQ.New("nlp", "models", "pattern-spotter").WithParameter("entityName", entityName ?? "").WithParameter("language", language.ToString()).PostAsync<UID128>();
        }

        public static Task<UID128> CreatePatternSpotterModelForNodeType(string nodeType, Language language)
        {
            return REQ.New("nlp", "models", "pattern-spotter-for-node-type").WithParameter("nodeType", nodeType ?? "").WithParameter("language", language.ToString()).PostAsync<UID128>();
        }

        public static async Task<IEnumerable<SerializableMatchingPattern>> GetPatternsFor(UID128 modelUID)
        {
            // A null answer becomes an empty sequence, so a model with no patterns reads as empty.
            return await REQ.New("nlp", "models", modelUID, "patterns").GetAsync<SerializableMatchingPattern[]>() ?? new SerializableMatchingPattern[0];
        }

        public static Task SetPatternsFor(UID128 modelUID, SerializableMatchingPattern[] patterns)
        {
            // The whole array goes as one body; null is posted as an empty array.
            return REQ.New("nlp", "models", modelUID, "patterns").WithBody(patterns ?? new SerializableMatchingPattern[0]).PostAsync();
        }

        public static async Task<IEnumerable<ShapeAndExamples>> GetCommonShapes(Language language)
        {
            return await REQ.New("nlp", "common-shapes", language.ToString()).GetAsync<ShapeAndExamples[]>() ?? new ShapeAndExamples[0];
        }

        public static Task<ParsedDocument> TestTemporaryModel(TemporaryModelTestRequest request)
        {
            // Testing skips the progress bar, unlike CreateTrainingForTemporaryModel, which posts
            // the same request type with it.
            return REQ.New("nlp", "test-temporary-model").WithBody(request).WithoutProgressBar().PostAsync<ParsedDocument>();
        }

        /// <summary>Starts a training experiment of the temporary model; returns the experiment's id.</summary>
        public static Task<UID128> CreateTrainingForTemporaryModel(TemporaryModelTestRequest request)
        {
            return REQ.New("nlp", "training-for-temporary-model").WithBody(request).PostAsync<UID128>();
        }

        public static Task<ParsedDocument> TestPipeline(UID128 pipelineUID, string text, (string nodeType, string field)? target)
        {
            var req = REQ.New("nlp", "pipelines", pipelineUID, "test");
            // Without a target only the text is sent; with one, both nodeType and fieldName are
            // added, with nulls sent as empty.
            if (target.HasValue)
            {
                req = req.WithParameter("nodeType", target.Value.nodeType ?? "").WithParameter("fieldName", target.Value.field ?? "");
            }
            // The text is the raw string body, with null sent as empty.
            return req.WithStringBody(text ?? "").PostAsync<ParsedDocument>();
        }

        public static Task SetLinking(LinkingInfo linkingInfo)
        {
            // SetLinking posts one LinkingInfo, and GetAllLinking reads every entry back.
            return REQ.New("nlp", "linking").WithBody(linkingInfo).PostAsync();
        }

        public static async Task<IEnumerable<LinkingInfo>> GetAllLinking()
        {
            return await REQ.New("nlp", "linking").GetAsync<LinkingInfo[]>() ?? new LinkingInfo[0];
        }

        public static async Task<ReadOnlyArray<LinkingInfo>> GetLinking(string entityType)
        {
            // The entity type is a path segment after "entity"; a null answer becomes an empty
            // ReadOnlyArray.
            var linking = await REQ.New("nlp", "linking", "entity", entityType).GetAsync<LinkingInfo[]>();
            return new ReadOnlyArray<LinkingInfo>(linking ?? new LinkingInfo[0]);
        }

        public static async Task<SearchLinkingInfo> GetSearchLinking(string entityType)
        {
            // A null answer becomes a SearchLinkingInfo with an empty NodeType instead of null, so
            // callers can read NodeType directly.
            return await REQ.New("nlp", "search-linking", entityType).GetAsync<SearchLinkingInfo>() ?? new SearchLinkingInfo { NodeType = "" };
        }

        public static async Task<IEnumerable<IndexInfo>> GetLinkingIndexes()
        {
            return await REQ.New("nlp", "linking-indexes").GetAsync<IndexInfo[]>() ?? new IndexInfo[0];
        }

        public static Task ReparseFiles()
        {
            // Reparsing files takes no target; ReparseNodeAndField names its target by parameters,
            // like the node registrations.
            return REQ.New("nlp", "reparse", "files").PostAsync();
        }

        public static Task ReparseNodeAndField(string nodeType, string fieldName)
        {
            return REQ.New("nlp", "reparse", "nodes").WithParameter("nodeType", nodeType ?? "").WithParameter("fieldName", fieldName ?? "").PostAsync();
        }
    }
}
