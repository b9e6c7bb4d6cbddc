using Mosaik.Schema;

namespace Mosaik.Helpers
{
    /// <summary>The text a node is shown by.</summary>
    public static class Labels
    {
        /// <summary>The node's label field, or its UID when that field is empty.</summary>
        public static string Get(Node node, string labelField)
        {
            if (node is null)
            {
                return "";
            }

            var label = string.IsNullOrWhiteSpace(labelField) ? null : node.GetString(labelField);
            return string.IsNullOrWhiteSpace(label) ? node.UID?.ToString() ?? "" : label;
        }
    }

    /// <summary>Query helpers (imported under an alias by the data views; no member is read).</summary>
    public static class Queries
    {
    }
}
