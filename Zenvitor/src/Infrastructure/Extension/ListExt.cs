using System.Collections.Generic;

namespace Zenvitor.Infrastructure.Extension
{
    public static class ListExt
    {
        /// <summary>
        /// This applies only when a separator is passed; a plain ToString() still uses List's own.
        /// Null entries become empty.
        /// </summary>
        public static string ToString(this List<string> list, string separator)
        {
            return string.Join(separator, list);
        }
    }
}
