// Stand-in for Zenvitor.CommUtilities.Native (its product catalogue is not available): the product ids the callers name.
namespace Zenvitor.CommUtilities.Native.Common
{
    public enum enumProductID
    {
        BeeCut = 1,
        VideoEditorPro,
        ScreenRecorderPlugin
    }
}
