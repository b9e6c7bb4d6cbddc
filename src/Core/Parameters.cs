using System;
using System.Collections.Generic;

namespace Mosaik
{
    /// <summary>
    /// The values a route hands to its handler: the query string of the hash (<c>#/admin/search?show=x</c>)
    /// and the <c>:name</c> parts of the route key (<c>#/edit/:uid</c>).
    /// </summary>
    public sealed class Parameters : Dictionary<string, string>
    {
        public Parameters() : base(StringComparer.Ordinal)
        {
        }

        public Parameters(IDictionary<string, string> values) : base(values ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
        }
    }
}
