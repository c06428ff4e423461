/*
 * Holds a clip's volume, fade-in and fade-out as reactive properties and keeps them in step with a
 * mute flag in both directions. When the volume drops to 0 or below, IsMuted is raised. Setting
 * IsMuted stores the current volume in LastVolume and zeroes the volume, and clearing it writes
 * LastVolume back. The shared _changing flag stops the two subscriptions from re-triggering each
 * other.
 */
using ReactiveUI;
namespace Zenvitor.VideoEditor.Model.Track
{
    using System.Reactive.Linq;
    using Zenvitor.VideoEditor.Helper;
    using Zenvitor.VideoEditor.Infrastructure;
    using Zenvitor.VideoEditor.Infrastructure.Extension;
    using Newtonsoft.Json;
    using ReactiveUI.Fody.Helpers;
    using Reactive.Bindings;
    using System;
    using System.Reactive.Disposables;

    class AudioInfo : ReactiveObjectEx
    {
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<int> Volume { get; }

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> FadeIn { get; }

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> FadeOut { get; }

        [Reactive]
        public bool IsMuted { get; set; }

        /// <summary>
        /// 上一次调整过得音量，当状态修改为静音的时候将音量设定为 0 。取消静音的情况下恢复该音量
        /// </summary>
        [JsonIgnore]
        public int LastVolume { get; set; }

        /// <summary>
        /// Raised while either handler writes the other property, so the opposite handler returns
        /// at once. Example: at volume 80, muting sets LastVolume to 80 and Volume to 0, and the
        /// volume handler skips because the flag is up; unmuting restores 80.
        /// </summary>
        [JsonIgnore]
        private volatile bool _changing;

        public AudioInfo()
        {

            // Must be set before the subscriptions below, because both emit on subscribe: the mute
            // handler receives false and writes LastVolume (100) back into Volume, which is
            // already 100.
            LastVolume = 100;
            Volume = new ReactiveProperty<int>(100, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .AddUndoRedo().DisposeWith(Disposer);
            FadeIn = new ReactiveProperty<double>().AddUndoRedo().DisposeWith(Disposer);
            FadeOut = new ReactiveProperty<double>().AddUndoRedo().DisposeWith(Disposer);

            // Dragging the volume to 0 mutes without touching LastVolume, so a later unmute
            // restores the value saved by the last mute, or 100.
            Volume.Select(i => i <= 0)
                 .DistinctUntilChanged()
                 .Subscribe(value =>
                 {
                     if (_changing) return;
                     _changing = true;
                     IsMuted = value;
                     _changing = false;
                 })
                 .DisposeWith(Disposer);

            this.WhenAnyValue(info => info.IsMuted)
                 .DistinctUntilChanged()
                 .Subscribe(value =>
                 {
                     if (_changing) return;
                     _changing = true;
                     if (value)
                     {
                         LastVolume = Volume.Value;
                         Volume.Value = 0;
                     }
                     else
                     {
                         Volume.Value = LastVolume;
                     }
                     _changing = false;
                 })
                 .DisposeWith(Disposer);
        }

        public void Reset()
        {
            Volume.Value = 100;
            FadeIn.Value = 0;
            FadeOut.Value = 0;
        }   
    }
}
