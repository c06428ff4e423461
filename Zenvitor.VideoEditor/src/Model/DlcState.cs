/*
 * State of a downloadable resource: none, downloading, or valid (0 to 2).
 */
using Zenvitor.Media.AVS;
using IniParser;
using IniParser.Parser;
using Splat;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    internal enum DlcState
    {
        None, Downloading, Valid
    }
}
