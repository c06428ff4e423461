/*
 * Data holder carrying a single plugin executable path, with no behavior.
 */
namespace Zenvitor.VideoEditor
{
    public class PluginData
    {
        public string PluginExecFile { get; set; }
    }
}
