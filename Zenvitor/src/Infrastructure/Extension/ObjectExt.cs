using System;

namespace Zenvitor.Infrastructure.Extension
{
    public static class ObjectExt
    {
        /// <summary>Disposes the object, if any, and clears the reference.</summary>
        public static void SafeRelease<T>(ref T obj) where T : class, IDisposable
        {
            var old = obj;
            obj = null;
            old?.Dispose();
        }

        /// <summary>Disposes the object if there is one.</summary>
        public static void SafeRelease(this IDisposable obj)
        {
            obj?.Dispose();
        }

        /// <summary>True for boxed integral and floating-point numbers.</summary>
        public static bool IsNumeric(this object value)
        {
            return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }
    }
}
