using System;
using H5.Core;
using Mosaik.Components.NLP.PatternSpotter;
using UID;

namespace Mosaik.Schema
{
    /// <summary>What kind of model a pipeline step is.</summary>
    public enum ModelCategory
    {
        Spotter,
        CaseSensitiveSpotter,
        PatternSpotter,
        SpotterCS,
        SpotterStandaloneCS,
        PatternCS,
        DocumentParsing,
        FormalKnowledgeModel,
    }

    /// <summary>
    /// An NLP model. ModelType is a dotted type name (the last part is shown, the whole groups);
    /// EntityType is "Type" or "Type.Sub" (empty for models that find none; "_Token…"/"_Abbreviation…" are built in).
    /// </summary>
    public class ModelInfo
    {
        public UID128 ModelUID { get; set; }

        public string Name { get; set; }

        public string ModelType { get; set; }

        public string EntityType { get; set; }

        public ModelCategory ModelCategory { get; set; }

        public LanguageDTO Language { get; set; }
    }

    /// <summary>An NLP pipeline: its models and what it is used for (files, search, node fields).</summary>
    public class PipelineInfo
    {
        public UID128 PipelineUID { get; set; }

        public string Name { get; set; }

        public LanguageDTO Language { get; set; }

        public ModelInfo[] Models { get; set; } = Array.Empty<ModelInfo>();

        public bool UsedForFiles { get; set; }

        public bool UsedForSearch { get; set; }

        public NodeTypeAndField[] UsedForNodes { get; set; } = Array.Empty<NodeTypeAndField>();
    }

    /// <summary>An entity type as the pattern editor lists it.</summary>
    public interface IReadOnlyEntityInfo
    {
        string Name { get; }

        string DisplayName { get; }

        UID128 ModelUID { get; }

        string Icon { get; }

        string Color { get; }
    }

    /// <summary>An entity type found by NLP models, with how it is shown.</summary>
    public class EntityInfo : IReadOnlyEntityInfo
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public UID128 ModelUID { get; set; }

        public string Icon { get; set; }

        public string Color { get; set; }
    }

    /// <summary>
    /// How entities of EntityType found in an index (IndexUID, over IndexOf) are linked to nodes of NodeType:
    /// through EdgeTypeToNode (and back through EdgeTypeToEntity), adding missing nodes if AddIfNotFound.
    /// </summary>
    public class LinkingInfo
    {
        public UID64 IndexUID { get; set; }

        public NodeTypeAndField IndexOf { get; set; }

        public string EntityType { get; set; }

        public string NodeType { get; set; }

        public string EdgeTypeToEntity { get; set; }

        public string EdgeTypeToNode { get; set; }

        public bool AddIfNotFound { get; set; }

        public bool IgnoreCase { get; set; }
    }

    /// <summary>Which node type an entity type found in search text is linked to.</summary>
    public class SearchLinkingInfo
    {
        public string EntityType { get; set; }

        public string NodeType { get; set; }
    }

    /// <summary>A spotter model built from the values of a node field (and aliases).</summary>
    public class SpotterFromGraphInfo
    {
        public string NodeType { get; set; }

        public string FieldName { get; set; }

        public LanguageDTO Language { get; set; }

        public bool IncludeAlias { get; set; }

        public bool IgnoreCase { get; set; }
    }

    /// <summary>Text to parse with a model that is not saved yet.</summary>
    public class TemporaryModelTestRequest
    {
        public string Data { get; set; }

        public LanguageDTO Language { get; set; }

        public TemporaryModel Model { get; set; } = new TemporaryModel();
    }

    /// <summary>A model that is not saved yet: a spotter (list of values) or pattern-spotter patterns.</summary>
    public class TemporaryModel
    {
        public TemporarySpotterModel SpotterModel { get; set; }

        public SerializableMatchingPattern[] PatternSpotterPatterns { get; set; }
    }

    public class TemporarySpotterModel
    {
        public bool IgnoreCase { get; set; }

        public string[] Values { get; set; } = Array.Empty<string>();
    }

    /// <summary>A word shape (e.g. "Xxxx-dd") found in data, how often it occurs (0..1) and examples of it.</summary>
    public class ShapeAndExamples
    {
        public string Shape { get; set; }

        public string CompactShape { get; set; }

        public float Frequency { get; set; }

        public string[] Examples { get; set; } = Array.Empty<string>();
    }

    /// <summary>A click on an entity in a parsed document.</summary>
    public class EntityClickEvent
    {
        public string EntityType { get; set; }

        /// <summary>The node the entity is linked to (null for new entities).</summary>
        public UID128 UID { get; set; }

        public bool IsNewEntity { get; set; }

        /// <summary>The elements that show the entity in the document.</summary>
        public dom.HTMLElement[] Elements { get; set; } = Array.Empty<dom.HTMLElement>();
    }
}
