using System.Collections.Generic;
using Tesserae;
using UID;

namespace Mosaik.Schema
{
    /// <summary>The kinds of index the server can keep. IndexesView hides Private and Metadata.</summary>
    public enum IndexTypes
    {
        FullText,
        Text,
        Keyword,
        Word2Vec,
        Word2Sense,
        FastText,
        NodeList,
        LabelList,
        LabelClassification,
        Number,
        Decimal,
        DateTime,
        Range,
        Boolean,
        Severity,
        Tensor,
        Embedding,
        Embeddings,
        SentenceEmbeddings,
        BERTEmbeddings,
        ImageEmbeddings,
        AudioEmbeddings,
        ExternalEmbeddings,
        GraphEmbeddings,
        IncrementalGraphEmbedding,
        MiniLMSearch,
        TransformerLink,
        NodeSimilarity,
        NodeDenormalization,
        Context,
        Hierarchy,
        Code,
        CSharp,
        CustomCode,
        EntityValue,
        ValueOrdered,
        NoFacet,
        LIRS,
        AbbreviationModel,
        ActivityTracker,
        Private,
        Metadata,
    }

    public static class IndexesExt
    {
        /// <summary>The name an index type is shown with ("Full Text", "Node List", "AI Search"...).</summary>
        public static string GetIndexName(this IndexTypes type)
        {
            switch (type)
            {
                case IndexTypes.FullText: return "Full Text";
                case IndexTypes.MiniLMSearch: return "AI Search";
                case IndexTypes.CSharp: return "C#";
                case IndexTypes.CustomCode: return "Custom Code";
                case IndexTypes.BERTEmbeddings: return "BERT Embeddings";
                case IndexTypes.LIRS: return "LIRS";
                case IndexTypes.Word2Vec: return "Word2Vec";
                case IndexTypes.Word2Sense: return "Word2Sense";
                case IndexTypes.FastText: return "FastText";
                case IndexTypes.DateTime: return "Date & Time";
                case IndexTypes.NoFacet: return "No Facet";
                default: return SplitWords(type.ToString());
            }
        }

        private static string SplitWords(string name)
        {
            var sb = new System.Text.StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>One index: on which node type (and field), of which kind.</summary>
    public class IndexInfo
    {
        public UID64 IndexUID { get; set; }
        public string NodeType { get; set; }
        /// <summary>Null for indexes over whole nodes.</summary>
        public string FieldName { get; set; }
        public IndexTypes Type { get; set; }
        /// <summary>Another node type whose changes the index also follows (may be null).</summary>
        public string SecondaryNodeType { get; set; }
        /// <summary>The code of CSharp/CustomCode indexes.</summary>
        public string Code { get; set; }
        public LanguageDTO Language { get; set; }
    }

    /// <summary>What one index is doing. Values["Status"] == "Trained" once a trainable index is trained.</summary>
    public class IndexStatus
    {
        public UID64 IndexUID { get; set; }
        public long QueueSize { get; set; }
        public int CurrentlyIndexing { get; set; }
        /// <summary>Seconds since the current batch started.</summary>
        public double IndexingSince { get; set; }
        public bool Running { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>All indexes with their status. Any entry in Pauses (reason → seconds until it expires) means indexing is paused.</summary>
    public class IndexesStatus
    {
        public Dictionary<UID64, IndexInfo> Indexes { get; set; } = new Dictionary<UID64, IndexInfo>();
        public Dictionary<UID64, IndexStatus> Status { get; set; } = new Dictionary<UID64, IndexStatus>();
        public Dictionary<string, double> Pauses { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>Loss per epoch while an index trains; an epoch going backwards starts a new run.</summary>
    public class TrainingHistory
    {
        public List<Entry> History { get; set; } = new List<Entry>();

        public class Entry
        {
            public double Epoch { get; set; }
            public double Loss { get; set; }
        }
    }

    public class EmbeddingsRequest
    {
        public string NodeType { get; set; }
        public UID64 IndexUID { get; set; }
        public ReadOnlyArray<UID128> UIDs { get; set; }
    }

    public class EmbeddingsProjectionRequest
    {
        public string NodeType { get; set; }
        public UID64 IndexUID { get; set; }
        public ReadOnlyArray<UID128> UIDs { get; set; }
        /// <summary>2 or 3.</summary>
        public int Dimensions { get; set; } = 2;
        public int MaximumNumberOfPoints { get; set; }
        public int NumberOfEpochsOverride { get; set; }
    }
}
