// Stand-in for Anotar.Log4Net (not served on NuGet here): only the members this app calls.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;

namespace Anotar.Log4Net
{
    /// <summary>
    /// Logs through log4net under the calling class's name, as the woven calls would.
    /// </summary>
    public static class LogTo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Debug(string message) => CallerLogger().Debug(message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ErrorException(string message, Exception exception) => CallerLogger().Error(message, exception);

        /// <summary>
        /// The logger of the class that called LogTo; lambdas and async state machines count as
        /// the class that declares them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ILog CallerLogger()
        {
            var type = new StackFrame(2).GetMethod()?.DeclaringType ?? typeof(LogTo);
            while (type.Name.StartsWith("<") && type.DeclaringType != null)
                type = type.DeclaringType;
            return LogManager.GetLogger(type.IsGenericType ? type.GetGenericTypeDefinition() : type);
        }
    }
}
