/*
 * Media item for a file handled as MediaType.Ass. Either constructor records the path as a
 * ConvertTask and FileInfo, then Init sets the media and track types, reads the duration through
 * MediaLib, assigns the cover and a fixed thumbnail now or later, and builds the MediaLib index
 * for the file.
 */
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using System;
using System.IO;

namespace Zenvitor.VideoEditor.Model
{
	class DescriptionAss : DescriptionFile
	{
		public DescriptionAss():base()
		{ }
        public DescriptionAss(string filename) : this()
        {
            Task = new ConvertTask(filename);
            FileInfo = new FileInfo(filename);
            Init();
        }

        public DescriptionAss(ConvertTask task) : this()
        {
            // A null task and a missing in_file both fail File.Exists, so either throws
            // ArgumentException before any state is set.
            if (!File.Exists(task?.in_file))
                throw new ArgumentException("Must CheckInputMedia", nameof(task));
            Task = task;
            FileInfo = new FileInfo(task.in_file);
            Init();
        }

        protected override void Init()
        {
            MediaType = MediaType.Ass;
            TrackType = TrackType.Ass;
            Name = FileInfo.Name;

            // GetAssDuration is read as seconds here.
            DurationValue = TimeSpan.FromSeconds(MediaLib.GetAssDuration(FileInfo.FullName));

            var loadImages = new Action(() =>
            {
                EntityCover = FileInfo.FullName;
                EntityThumbnail = "pack://application:,,,/Resources/Source/source-ass.png";
                Refresh();
            });

            // With App.DelayImport the cover and thumbnail assignment is queued on
            // App.ImportActions, keyed by the full path, instead of running now; BuildIndex below
            // runs in both cases.
            if (App.DelayImport)
            {
                App.ImportActions.Add(System.Tuple.Create(FileInfo.FullName, loadImages));
            }
            else
            {
                loadImages();
            }

            MediaLib.BuildIndex(FileInfo.FullName);
        }
    }
}
