using System.Diagnostics;

namespace Zenvitor.Infrastructure.Utility
{
    public static class Log
    {
        /// <summary>
        /// Trace methods are conditional on TRACE, so this call disappears from builds without that
        /// symbol.
        /// </summary>
        public static void E(string message)
        {
            Trace.TraceError(message);
        }
    }
}
