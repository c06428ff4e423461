/*
 * Holds a clip window for media, in microseconds, as a serializable value type named ClipTime. Its
 * start, stop and length setters silently ignore negative values. The length can be set directly
 * or derived from stop minus start, and setting it resets the stop time to 0.
 */
using System;

namespace Zenvitor.Media.Common
{
    class CommonStruct
    {
        public CommonStruct()
        {

        }
    }

    /// <summary>
    /// 媒体文件可剪切的起止时间，默认0，单位：µs
    /// 用于从视频/音频文件获取指定时间段内的流（ffmpeg -ss -to）
    /// </summary>
    [Serializable]
    public struct ClipTime
    {
        private long _start_time;
        private long _clip_duration;
        private long _stop_time;

        /// <summary>
        /// 剪切起始时间点，单位：µs，默认0
        /// </summary>
        public long Start_time 
        { 
            get =>_start_time; 
            set 
            { 
                if(value>=0)
                {
                    _start_time = value;
                }
            } 
        }

        /// <summary>
        /// 剪切后的片段长度，单位: µs
        /// </summary>
        public long Clip_duration
        {
            get
            {
                // The derived length is cached in the field, for example start 2000000 and stop
                // 5000000 give 3000000. Because the cached value is no longer 0, a later Stop_time
                // change does not update it.
                if (_clip_duration == 0 && _stop_time > _start_time)
                {
                    _clip_duration = _stop_time - _start_time;
                }
                return _clip_duration;
            }
            set
            {
                if (value >= 0)
                {
                    _clip_duration = value;
                    _stop_time = 0;
                }
            }
        }

        /// <summary>
        /// 剪切终止时间点,单位：µs，默认0
        /// 如果提供Start_time,stop_time必须大于它,否则无法保证能剪切得到正确长度的音视频数据
        /// </summary>
        public long Stop_time
        {
            get => _stop_time;
            set
            {

                if (value >= 0)
                {
                    _stop_time = value;
                }
            }
        }

        /// <summary>
        /// The window counts as empty only when start, length and stop are all still zero.
        /// </summary>
        public bool IsEmpty()
        {
            if (_start_time == 0 && _clip_duration == 0 && _stop_time == 0)
            {
                return true;
            }
            return false;
        }

        public void Clear()
        {
            _stop_time = 0;
            _start_time = 0;
            _clip_duration = 0;
        }
    }
}
