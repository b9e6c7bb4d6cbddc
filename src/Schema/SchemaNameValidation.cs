/*
 * Decides whether a proposed schema name is reserved by testing it against one fixed set of words:
 * system field names, namespace roots, C# keywords and a few literal tokens.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mosaik.Schema
{
    public static class SchemaNameValidation
    {
        /// <summary>
        /// The set uses the default string comparer, so matching is exact and case-sensitive:
        /// "Type" is rejected while "type" passes.
        /// </summary>
        private static readonly HashSet<string> _forbiddenKeywords = new HashSet<string>(new[] { 
            "UID", "Type", "Timestamp", "Edges", "EdgeCount",
            "ToType", "To",

            "System", "Mosaik", "Newtonsoft", "MessagePack", "Microsoft", "Windows",

            "#", "default", "null",

            "class","static",
            "void","unsafe","virtual","abstract","override",
            "property", "struct", "public", "private", "internal", "protected",
            "async","const",
            "event","extern","partial","readonly","volatile","sealed",

            "this", "typeof", "sizeof", "throw", "goto", 
            "delegate", "checked", "using", "interface", "operator"});

        /// <summary>
        /// Returns true only for an exact match with a set entry; names that merely contain a
        /// reserved word are allowed.
        /// </summary>
        public static bool IsForbidden(string name) => _forbiddenKeywords.Contains(name);
    }
}
