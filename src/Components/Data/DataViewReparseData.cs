/*
 * Builds two reparse sections for a schema. Both render ReparsingSettings.CreateList and differ
 * only in the filter they apply to node type and field pairs. ShowReparseThis keeps the pairs
 * whose node type is the schema itself. ShowReparseWhereUsed loads all linking entries and keeps
 * the pairs indexed by entities of this schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Schema;
using Tesserae;
using static TNT.T;
using static Mosaik.API.NLP;
using Mosaik.Settings;

namespace Mosaik.Components.Data
{
    static class DataViewReparseData
    {
        /// <summary>
        /// Compares pairs by value. The hash comes from the joined "type.field" string, so equal
        /// pairs always land in the same bucket.
        /// </summary>
        class NodeTypeAndFieldComparer : IEqualityComparer<Schema.NodeTypeAndField>
        {
            public static readonly NodeTypeAndFieldComparer Instance
                = new NodeTypeAndFieldComparer();

            NodeTypeAndFieldComparer()
            {
            }

            public bool Equals(Schema.NodeTypeAndField x, Schema.NodeTypeAndField y)
                => x.NodeType == y.NodeType && x.FieldName == y.FieldName;

            public int GetHashCode(Schema.NodeTypeAndField obj)
                => (obj.NodeType + '.' + obj.FieldName).GetHashCode();
        }

        public static IComponent ShowReparseThis(Schema.SchemaDefinition schema, out string sectionName)
        {
            sectionName
                = t("Reparse data that references this data");

            return Mosaik.UI.CenteredCardWithBackground(
                ReparsingSettings.CreateList(nt => nt.NodeType == schema.Name));
        }

        public static IComponent ShowReparseWhereUsed(Schema.SchemaDefinition schema, out string sectionName)
        {
            // Left empty, so this section reports no title.
            sectionName = "";

            return Tesserae.UI.Defer(async () =>
            {
                var allLinking = await GetAllLinking();

                var capturesThis = new HashSet<Schema.NodeTypeAndField>(
                    allLinking
                        .Where(l => l.EntityType == schema.Name || l.EntityType.StartsWith(schema.Name+"."))
                        .Select(l => l.IndexOf),
                    NodeTypeAndFieldComparer.Instance);

                return Mosaik.UI.CenteredCardWithBackground(ReparsingSettings.CreateList(nt => capturesThis.Contains(nt)));
            }).S();
        }
    }
}
