using System;

namespace Zenvitor.Infrastructure.Helper
{
    public class DataEventArgs<T> : EventArgs
    {
        public DataEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }

    /// <summary>
    /// Lets the compiler infer T, so Create(5) gives DataEventArgs&lt;int&gt;.
    /// </summary>
    public static class DataEventArgs
    {
        public static DataEventArgs<T> Create<T>(T data) => new DataEventArgs<T>(data);
    }
}
