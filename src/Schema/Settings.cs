using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Tesserae;
using UID;

namespace Mosaik.Schema
{
    /// <summary>
    /// One named setting of an index, task or search configuration. Value is always text: lists are
    /// ';'-joined, bools are "True"/"False", permissions and objects are JSON.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }

        /// <summary>string, string[], uid128, uid128[], enum, enum[], link, byte, uint, ulong, int, long, float, double, bool, timespan, permissionssetting, json, object.</summary>
        public string Type { get; set; }

        public string Value { get; set; }

        public string Default { get; set; }

        public bool IsReadOnly { get; set; }

        public string HelpMessage { get; set; }

        /// <summary>The allowed values of enum settings (null otherwise).</summary>
        public string[] ValidValues { get; set; }

        /// <summary>The licence feature the setting needs (null if none).</summary>
        public string FeatureFlagName { get; set; }

        public Setting()
        {
        }

        public Setting(string name, string value, string type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public override string ToString() => $"{Name} ({Type}) = {Value}";
    }

    /// <summary>
    /// A set of settings, in JSON a plain array of <see cref="Setting"/>. Names are unique
    /// (compared ordinally); AddProperty adds or replaces.
    /// </summary>
    public class SettingsHolder : ICollection<Setting>
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public SettingsHolder()
        {
        }

        public SettingsHolder(IEnumerable<Setting> settings)
        {
            foreach (var s in settings ?? Enumerable.Empty<Setting>()) Add(s);
        }

        public bool TryGet(string name, out Setting setting)
        {
            setting = _settings.FirstOrDefault(s => s.Name == name);
            return setting is not null;
        }

        /// <summary>The setting's Value, or null when there is no such setting.</summary>
        public string GetValue(string name) => TryGet(name, out var s) ? s.Value : null;

        /// <summary>Sets the value (and type) of the named setting, adding it if missing.</summary>
        public void AddProperty(string name, string value, string type)
        {
            if (TryGet(name, out var existing))
            {
                existing.Value = value;
                if (!string.IsNullOrEmpty(type)) existing.Type = type;
            }
            else
            {
                _settings.Add(new Setting(name, value, type));
            }
        }

        public void AddProperty(string name, object value, string type) => AddProperty(name, value?.ToString(), type);

        public int Count => _settings.Count;

        bool ICollection<Setting>.IsReadOnly => false;

        /// <summary>Adds the setting, replacing one of the same name.</summary>
        public void Add(Setting setting)
        {
            if (setting is null) return;
            var i = _settings.FindIndex(s => s.Name == setting.Name);
            if (i >= 0) _settings[i] = setting;
            else _settings.Add(setting);
        }

        public bool Remove(Setting setting) => _settings.Remove(setting);

        public bool Remove(string name) => _settings.RemoveAll(s => s.Name == name) > 0;

        public void Clear() => _settings.Clear();

        public bool Contains(Setting setting) => _settings.Contains(setting);

        public void CopyTo(Setting[] array, int arrayIndex) => _settings.CopyTo(array, arrayIndex);

        public IEnumerator<Setting> GetEnumerator() => _settings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Who may see the nodes of a type (the JSON inside a "permissionssetting" Setting's Value).</summary>
    public class PermissionsSetting
    {
        public ReadOnlyArray<UID128> UsersAndAccessGroupsToRestrictTo { get; set; }

        public bool NeedsResync { get; set; }
    }

    /// <summary>How the facets of a preconfigured search are shown.</summary>
    public enum FacetDisplayType
    {
        Default,
        Expanded,
        Collapsed,
        Hidden,
    }

    /// <summary>A preconfigured search (the JSON of a search-trigger Setting).</summary>
    public class SearchTrigger
    {
        public string Query { get; set; }

        public string[] NodeTypes { get; set; }

        public UID128[] RelatedFacet { get; set; }

        public ValueFacetTrigger[] ValueFacets { get; set; }

        public FacetDisplayType FacetDisplayType { get; set; }

        /// <summary>A deep copy (through JSON).</summary>
        public SearchTrigger Clone() => JsonConvert.DeserializeObject<SearchTrigger>(JsonConvert.SerializeObject(this));

        public class ValueFacetTrigger
        {
            public string NodeType { get; set; }

            public string Field { get; set; }

            public string[] Values { get; set; }
        }
    }
}
