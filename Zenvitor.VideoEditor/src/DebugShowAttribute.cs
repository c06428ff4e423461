using System;

namespace Zenvitor.VideoEditor
{
    /// <summary>
    /// Marks how a member shows in debug views; IsHidden leaves it out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public class DebugShowAttribute : Attribute
    {
        public bool IsHidden { get; set; }
    }
}
