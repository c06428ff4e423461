/*
 * Holds the state for a popup about source files that cannot be used: the invalid paths, those
 * paths split into directory and file name, and the one currently selected. The static Instance is
 * created on first access, but every constructor call replaces it, so it returns the most recently
 * constructed object. CanReplaceMaterial follows whether a DisplayPath is selected. SplitPath
 * pairs a path's parts with the track item they belong to, and ReplaceData pairs a description
 * file with a file name.
 */
using System;
using System.Reactive.Linq;
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model.Popup
{
    internal class SourceInvalid : ReactiveObjectEx
    {
        private static SourceInvalid _instance;

        public static SourceInvalid Instance
        {
            get
            {
                // Only builds an instance when none has been constructed yet, whether through this
                // getter or directly.
                if (_instance == null)
                {
                    _instance = new SourceInvalid();
                }
                return _instance;
            }
        }

        public SourceInvalid()
        {
            this.CanReplaceMaterial = true;
            this.DisplayCount = int.MaxValue;

            // Replaces the shared instance, so an earlier one is no longer returned by Instance.
            _instance = this;
            // WhenAnyValue also emits the current value when subscribed, and DisplayPath starts
            // null, so CanReplaceMaterial becomes false at once, overriding the true set above.
            this.WhenAnyValue(o => o.DisplayPath).Subscribe(observer =>
            {
                if (DisplayPath == null)
                {
                    this.CanReplaceMaterial = false;
                }
                else
                {
                    this.CanReplaceMaterial = true;
                }
            });
        }

        [Reactive]
        public string[] InvalidPaths { get; set; }

        [Reactive]
        public int DisplayCount { get; set; }

        [Reactive]
        public SplitPath[] DisplayPaths { get; set; }

        [Reactive]
        public SplitPath DisplayPath { get; set; }

        [Reactive]
        public bool CanReplaceMaterial { get; set; }
    }

    internal class SplitPath : ReactiveObjectEx
    {
        public SplitPath(string path = null)
        {
            // For a path such as C:\clips\a.mp4 this gives Directory C:\clips and Filename a.mp4;
            // with the default null path both parts stay null.
            this.Directory = System.IO.Path.GetDirectoryName(path);
            this.Filename = System.IO.Path.GetFileName(path);
        }

        [Reactive]
        public string Directory { get; set; }

        [Reactive]
        public string Filename { get; set; }

        [Reactive]
        public bool IsChanged { get; set; }

        public void SetInfo(string path)
        {
            this.Directory = System.IO.Path.GetDirectoryName(path);
            this.RaisePropertyChanged("Directory");
            this.Filename = System.IO.Path.GetFileName(path);
        }

        public override string ToString()
        {
            // Rejoins the two parts, which only works once both have been set, because
            // Path.Combine throws on a null argument.
            return System.IO.Path.Combine(this.Directory, this.Filename);
        }

        [Reactive]
        public Track.TrackItem MaterialTrackItem { get; set; }
    }

    internal class ReplaceData
    {
        public DescriptionFile descriptionFile { get; set; }
        public string FileName { get; set; }
    }
}
