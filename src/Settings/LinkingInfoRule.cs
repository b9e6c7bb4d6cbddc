/*
 * Holds the five settings of one linking rule and gives it value equality, so two rules with
 * identical settings compare equal and produce the same hash code.
 */
namespace Mosaik.Settings
{
    internal class LinkingInfoRule : System.IEquatable<LinkingInfoRule>
    {
        public string NodeType { get; set; }
        public string EdgeTypeToEntity { get; set; }
        public string EdgeTypeToNode { get; set; }
        public bool AddIfNotFound { get; set; }
        public bool IgnoreCase { get; set; }

        public bool Equals(LinkingInfoRule other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // String == here compares ordinally and case-sensitively whatever IgnoreCase holds,
            // since IgnoreCase is only another compared field.
            return NodeType == other.NodeType &&
                EdgeTypeToEntity == other.EdgeTypeToEntity &&
                EdgeTypeToNode == other.EdgeTypeToNode &&
                AddIfNotFound == other.AddIfNotFound &&
                IgnoreCase == other.IgnoreCase;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact-type check means an instance of a derived type never equals a base
            // instance.
            if (obj.GetType() != GetType())
                return false;
            return Equals((LinkingInfoRule)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings contribute 0, and each field is folded in by multiplying by 397
                // then XORing, with unchecked letting overflow wrap rather than throw.
                var hashCode = (NodeType != null ? NodeType.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EdgeTypeToEntity != null ? EdgeTypeToEntity.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EdgeTypeToNode != null ? EdgeTypeToNode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ AddIfNotFound.GetHashCode();
                hashCode = (hashCode * 397) ^ IgnoreCase.GetHashCode();
                return hashCode;
            }
        }
    }
}
