/*
 * Subset of DialogButton with matching numbers, so casting between them keeps the meaning. Value 2
 * is skipped.
 */
namespace Zenvitor.VideoEditor.View
{
    public enum WindowDialogButton
    {
        None = -1,
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
        Cancel = 5,
    }
}
