using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.CommUtilities.Services.Http
{
    public static class HttpConfig
    {
        private static string[] _spareDomains = new string[0];

        /// <summary>Hosts that EasyHttp.Get tries, in order, when the address's own host cannot be reached.</summary>
        public static IReadOnlyList<string> SpareDomains => _spareDomains;

        public static void SetSpareDomains(IEnumerable<string> domains)
        {
            _spareDomains = (domains ?? Enumerable.Empty<string>())
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Select(domain => domain.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
