namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// Contract names of MessageBus messages.
    /// </summary>
    internal class ConstantMessageBus
    {
        public static ConstantMessageBus Current { get; } = new ConstantMessageBus();

        public string EditorSelece => "EditorSelece";

        public string AttachmentExport => "AttachmentExport";
    }
}
