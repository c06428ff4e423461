/*
 * Defines seven named subtitle states, with None as the enum's default zero value.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.VideoEditor.Model.Track
{
    public enum SubtitleState
    {
        None,
        Add,
        Add2,
        ToText,
        OpenProject,
        VideoTrackMove,
        Switch
    }
}
