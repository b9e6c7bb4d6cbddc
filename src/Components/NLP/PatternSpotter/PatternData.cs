using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Schema.NLP;
using Tesserae;

namespace Mosaik.Components.NLP.PatternSpotter
{
    /// <summary>
    /// One token rule of a pattern spotter model. And/Or/Not rules combine the rules on LeftSide and
    /// RightSide.
    /// </summary>
    public class PatternUnit
    {
        public PatternUnitType Type { get; set; }
        public PatternMatchingMode Mode { get; set; }
        public PatternUnit LeftSide { get; set; }
        public PatternUnit RightSide { get; set; }
        public bool Optional { get; set; }
        public bool CaseSensitive { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public int MaxMatches { get; set; }
        public string Token { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public string Shape { get; set; }
        public string EntityType { get; set; }
        public string[] Set { get; set; }
        public char[] ValidChars { get; set; }
        public PartOfSpeech[] POS { get; set; }

        /// <summary>
        /// A deep copy: the sides and the arrays are copied too, so editing the copy never changes
        /// this unit.
        /// </summary>
        public PatternUnit Clone()
        {
            var clone = (PatternUnit)MemberwiseClone();
            clone.LeftSide = LeftSide?.Clone();
            clone.RightSide = RightSide?.Clone();
            clone.Set = Set?.ToArray();
            clone.ValidChars = ValidChars?.ToArray();
            clone.POS = POS?.ToArray();
            return clone;
        }
    }

    /// <summary>
    /// A named pattern as sent to and received from the server: one array of units per group.
    /// </summary>
    public class SerializableMatchingPattern
    {
        public string Name { get; set; }
        public List<PatternUnit[]> Patterns { get; set; }
    }

    /// <summary>
    /// A named pattern being edited: the groups and their units are observable lists.
    /// </summary>
    public class ObservableMatchingPattern
    {
        public string Name { get; set; } = "";
        // A new pattern (the editor's + button) starts as one group holding one blank unit.
        public ObservableList<ObservableList<PatternUnit>> Patterns { get; set; } = new ObservableList<ObservableList<PatternUnit>>(false, new ObservableList<PatternUnit>(false, new PatternUnit()));

        public static ObservableMatchingPattern FromResponse(SerializableMatchingPattern response)
        {
            var groups = (response?.Patterns ?? new List<PatternUnit[]>())
                .Select(g => new ObservableList<PatternUnit>(false, (g ?? Array.Empty<PatternUnit>()).Select(u => u?.Clone() ?? new PatternUnit()).ToArray()))
                .ToArray();

            return new ObservableMatchingPattern
            {
                Name = response?.Name ?? "",
                Patterns = new ObservableList<ObservableList<PatternUnit>>(false, groups)
            };
        }

        public SerializableMatchingPattern ToResponse()
        {
            return new SerializableMatchingPattern
            {
                Name = Name,
                Patterns = (Patterns?.Value ?? Array.Empty<ObservableList<PatternUnit>>())
                    .Select(g => g.Value.Select(u => u.Clone()).ToArray())
                    .ToList()
            };
        }
    }
}
