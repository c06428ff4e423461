/*
 * Cached media information for a file. Compare matches only when the hash, the length and the
 * last-write-time string all equal the stored values.
 */
using Zenvitor.VideoEditor.Helper;

namespace Zenvitor.VideoEditor.Model
{
    class FileConvertTaskInfo
    {
        public string SimpleHash { get; set; }

        public long FileLength { get; set; }

        public string LastWriteTime { get; set; }

        public MediaInfomation MediaInfomation { get; set; }
        public bool Compare(string hash,long length,string lastWriteTime)
        {
            return hash == SimpleHash && length == FileLength && lastWriteTime == LastWriteTime;
        }
    }
}
