/*
 * Button sets a dialog can show. None is -1, so the default value 0 is OK, not None.
 */
namespace Zenvitor.VideoEditor.View
{
    public enum DialogButton
    {
        None = -1,
        OK = 0,
        OKCancel = 1,
        Close = 2,
        YesNoCancel = 3,
        YesNo = 4,
        Cancel = 5,
        OKCancelDontAskMore = 6,
        BuyOk = 7,
        BuyCancel = 8,
        OpenFolder = 9,
        UploadShowMore = 10
    }
}
