// Part of the server stand-in: the in-memory state (generic JSON stores per area, the licence, the signed-in user).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    /// <summary>
    /// Everything the stand-in knows. Handlers run one at a time under <see cref="Sync"/>; a test may read or change
    /// the state in-process (take the lock when the browser may be talking to the server at the same time).
    /// </summary>
    public sealed class ServerState
    {
        public readonly object Sync = new object();

        /// <summary>The licence: a trial with every feature off. Only in-process code can change it (no route writes it).</summary>
        public LicenseState License { get; } = new LicenseState();

        /// <summary>The one signed-in account.</summary>
        public UserAccount User { get; } = new UserAccount();

        /// <summary>Single documents by name (settings, facet settings, extra HTML...).</summary>
        public Dictionary<string, JToken> Docs { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Collections of documents by area (indexes, tasks, pipelines, models, nodes, edges...).</summary>
        public Dictionary<string, Store> Stores { get; } = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Log lines served by graph/logs: (unix ms, level 0..6, message).</summary>
        public List<(long T, int Level, string Message)> Logs { get; } = new List<(long, int, string)>();

        private readonly Random _random = new Random(20240607);
        private long _lastLogT;

        public ServerState()
        {
            Areas.Seed(this);
        }

        /// <summary>Changes the state from a test while the browser may be talking to the server (takes the lock).</summary>
        public void Change(Action<ServerState> change)
        {
            lock (Sync) change(this);
        }

        public Store Store(string name)
        {
            if (!Stores.TryGetValue(name, out var s))
            {
                s = new Store();
                Stores[name] = s;
            }
            return s;
        }

        /// <summary>The document of that name, created by <paramref name="seed"/> the first time.</summary>
        public JToken Doc(string name, Func<JToken> seed)
        {
            if (!Docs.TryGetValue(name, out var d) || d == null)
            {
                d = seed();
                Docs[name] = d;
            }
            return d;
        }

        public T Doc<T>(string name, Func<T> seed) where T : JToken => (T)Doc(name, () => (JToken)seed());

        public void SetDoc(string name, JToken value) => Docs[name] = value;

        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>A new 128-bit id, written as 22 base-62 characters.</summary>
        public string NewUID128() => NewId(22);

        /// <summary>A new 64-bit id, written as 11 base-62 characters.</summary>
        public string NewUID64() => NewId(11);

        private string NewId(int length)
        {
            var c = new char[length];
            for (int i = 0; i < length; i++) c[i] = Alphabet[_random.Next(Alphabet.Length)];
            return new string(c);
        }

        public int NextRandom(int max) => _random.Next(max);

        public void AddLog(int level, string message)
        {
            var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (t <= _lastLogT) t = _lastLogT + 1;
            _lastLogT = t;
            Logs.Add((t, Math.Max(0, Math.Min(6, level)), message));
            if (Logs.Count > 2000) Logs.RemoveRange(0, 500);
        }
    }

    /// <summary>An ordered collection of JSON documents by id.</summary>
    public sealed class Store
    {
        private readonly Dictionary<string, JObject> _byId = new Dictionary<string, JObject>();
        private readonly List<string> _order = new List<string>();

        public int Count => _order.Count;

        public IEnumerable<JObject> All => _order.Select(id => _byId[id]);

        public IEnumerable<string> Ids => _order;

        public JObject Get(string id) => id != null && _byId.TryGetValue(id, out var o) ? o : null;

        public bool Has(string id) => id != null && _byId.ContainsKey(id);

        public JObject Put(string id, JObject doc)
        {
            if (!_byId.ContainsKey(id)) _order.Add(id);
            _byId[id] = doc;
            return doc;
        }

        public bool Remove(string id)
        {
            if (id == null || !_byId.Remove(id)) return false;
            _order.Remove(id);
            return true;
        }

        public void Clear()
        {
            _byId.Clear();
            _order.Clear();
        }
    }

    /// <summary>
    /// The licence the stand-in reports. It is a trial with every feature flag off; no request can change it
    /// (every licence sent to the server is refused). Tests switch a flag in-process, e.g.
    /// <c>server.State.License.Features["CustomAPI"] = true</c>.
    /// </summary>
    public sealed class LicenseState
    {
        /// <summary>Feature flags by name: SSO (reported as "All" when on, "None" when off), Auditing, CustomFrontEnd, CustomAPI, FileContentExtraction, Classification, Similarity, ExternalEmbeddings.</summary>
        public Dictionary<string, bool> Features { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["SSO"]                   = false,
            ["Auditing"]              = false,
            ["CustomFrontEnd"]        = false,
            ["CustomAPI"]             = false,
            ["FileContentExtraction"] = false,
            ["Classification"]        = false,
            ["Similarity"]            = false,
            ["ExternalEmbeddings"]    = false,
        };

        public string LicensedTo { get; set; } = "Trial";
        /// <summary>True for the trial; a test may set false in-process to try removing a licence.</summary>
        public bool Trial { get; set; } = true;
        /// <summary>An online provider and its management page (none unless a test sets them in-process).</summary>
        public string OnlineLicenseProvider { get; set; }
        public string OnlineLicenseManageUrl { get; set; }
        public int LimitUsers { get; set; } = 5;
        public int LimitStorage { get; set; } = 10;
        public int LimitDocuments { get; set; } = 100000;
        public int LimitDataSources { get; set; } = 3;
        public DateTimeOffset ExpiresOn { get; set; } = DateTimeOffset.UtcNow.Date.AddDays(30);

        public bool Has(string feature) => Features.TryGetValue(feature, out var on) && on;

        /// <summary>Back to the trial with every feature off (what removing the licence does).</summary>
        internal JObject Reset()
        {
            Trial = true;
            LicensedTo = "Trial";
            foreach (var k in Features.Keys.ToList()) Features[k] = false;
            return ToInfo();
        }

        internal JObject ToInfo()
        {
            var features = new JObject();
            foreach (var kv in Features)
            {
                if (kv.Key.Equals("SSO", StringComparison.OrdinalIgnoreCase))
                {
                    features["SSO"] = kv.Value ? "All" : "None";
                }
                else
                {
                    features[kv.Key] = kv.Value;
                }
            }
            return new JObject
            {
                ["TrialLicense"]          = Trial,
                ["LicensedTo"]            = LicensedTo,
                ["OnlineLicenseProvider"] = OnlineLicenseProvider,
                ["OnlineLicenseManageUrl"] = OnlineLicenseManageUrl,
                ["ExpiresOn"]             = ExpiresOn.ToString("o"),
                ["LimitUsers"]            = LimitUsers,
                ["LimitStorage"]          = LimitStorage,
                ["LimitDocuments"]        = LimitDocuments,
                ["LimitDataSources"]      = LimitDataSources,
                ["Features"]              = features,
            };
        }
    }

    /// <summary>The signed-in account: one administrator on a local domain.</summary>
    public sealed class UserAccount
    {
        public string UID { get; set; } = "AdminUser0000000000001";
        public string UserName { get; set; } = "admin";
        public string Email { get; set; } = "admin@local";
        public string FirstName { get; set; } = "Admin";
        public string LastName { get; set; } = "Local";
        public bool IsAdmin { get; set; } = true;

        internal JObject ToJson() => new JObject
        {
            ["UID"]         = UID,
            ["UserName"]    = UserName,
            ["Login"]       = UserName,
            ["Email"]       = Email,
            ["FirstName"]   = FirstName,
            ["LastName"]    = LastName,
            ["DisplayName"] = FirstName + " " + LastName,
            ["Name"]        = FirstName + " " + LastName,
            ["Domain"]      = "local",
            ["IsAdmin"]     = IsAdmin,
            ["IsAdministrator"] = IsAdmin,
            ["Roles"]       = new JArray("Admin"),
        };
    }
}
