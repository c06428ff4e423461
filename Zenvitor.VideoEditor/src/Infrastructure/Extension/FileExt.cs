/*
 * Computes MD5 digests of files and UTF-8 strings, as raw bytes or as hex text, and copies one
 * file into another with overlapped reads and writes and percentage progress. Every hashing path
 * shares one MD5 instance and calls ComputeHash inside a lock on it, so concurrent callers compute
 * one digest at a time. The hashing methods swallow any exception and return an empty array or
 * empty string instead, so callers see failure only as empty output. The two base64-prefix methods
 * hand their input back unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    static class FileExt
    {
        /// <summary>
        /// Single shared hasher, created once by the static constructor; every ComputeHash call on
        /// it is made inside lock(MD5).
        /// </summary>
        static readonly MD5 MD5;

        static FileExt()
        {
            MD5 = new MD5CryptoServiceProvider();
        }

        public static string GetMD5HashString(this FileInfo file, bool lowerCase = false, bool noConnector = true)
        {
            try
            {
                var hash = BitConverter.ToString(file.GetMD5Hash());

                // BitConverter gives uppercase hex pairs joined by dashes, e.g. bytes AB 01 give
                // "AB-01", then "AB01" here, then "ab01" when lowerCase is set; an empty hash
                // array gives an empty string.
                hash = noConnector ? hash.Replace("-", null) : hash;

                hash = lowerCase ? hash.ToLowerInvariant() : hash;
                return hash;
            }
            catch { }

            return string.Empty;
        }

        public static byte[] GetMD5Hash(this FileInfo file)
        {
            try
            {
                // A null file or a path that does not exist fails this check and falls through to
                // the empty array.
                if (File.Exists(file?.FullName))
                {
                    using (var fs = file.OpenRead())
                    {
                        lock (MD5) { return MD5.ComputeHash(fs); }
                    }
                }
            }
            catch { }

            return new byte[0];
        }

        public static string GetMD5HashStringSimple(this FileInfo file, bool lowerCase = false, bool noConnector = true)
        {
            try
            {
                var hash = BitConverter.ToString(file.GetMD5HashSimple());

                hash = noConnector ? hash.Replace("-", null) : hash;

                hash = lowerCase ? hash.ToLowerInvariant() : hash;
                return hash;
            }
            catch { }

            return string.Empty;
        }

        public static byte[] GetMD5HashSimple(this FileInfo file)
        {
            try
            {
                if (File.Exists(file?.FullName))
                {
                    // Files over 10 KiB have only their first 10 KiB hashed, so two such files
                    // sharing those bytes get the same digest; smaller files are hashed in full
                    // from a buffer of their exact length.
                    if (file.Length > 10 * 1024)
                    {
                        using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                        {
                            byte[] data = new byte[10 * 1024];
                            fs.Read(data, 0, data.Length);
                            lock (MD5) { return MD5.ComputeHash(data); }
                        }
                    }
                    else
                    {
                        using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                        {
                            byte[] data = new byte[file.Length];
                            fs.Read(data, 0, data.Length);
                            lock (MD5) { return MD5.ComputeHash(data); }
                        }
                    }
                }
            }
            catch { }

            return new byte[0];
        }

        public static string GetMD5HashString(this string @string, bool lowerCase = false, bool noConnector = true)
        {
            try
            {
                var hash = BitConverter.ToString(@string.GetMD5Hash());

                hash = noConnector ? hash.Replace("-", null) : hash;

                hash = lowerCase ? hash.ToLowerInvariant() : hash;
                return hash;
            }
            catch { }

            return string.Empty;
        }

        public static byte[] GetMD5Hash(this string @string)
        {
            try
            {
                // A null string makes GetBytes throw, which is caught and yields an empty array.
                lock (MD5) { return MD5.ComputeHash(Encoding.UTF8.GetBytes(@string)); }
            }
            catch { }

            return new byte[0];
        }

        /// <summary>
        /// Copies in 1 MiB chunks, reading the next chunk into one buffer while the write of the
        /// previous chunk from the other buffer is still running. Cancellation stops the loop
        /// before the next read but the pending write is still awaited.
        /// </summary>
        public static async Task CopyTo(this FileInfo file, FileInfo destination, CancellationToken token = default(CancellationToken), Action<double> progressCallback = null, Action<double> progressIncrementCallback = null)
        {
            // config
            var bufferSize = (1024 * 1024);
            byte[] buffer1 = new byte[bufferSize];
            byte[] buffer2 = new byte[bufferSize];
            var swap = false;
            int reportedProgress = 0;
            long len = file.Length;
            Task writer = null;

            progressCallback?.Invoke(0);

            using (var source = file.OpenRead())
            {
                using (var dest = destination.OpenWrite())
                {
                    // OpenWrite does not truncate an existing file, so the destination is sized to
                    // the source up front and no old tail is left behind.
                    dest.SetLength(source.Length);

                    long size_ = 0;

                    while (size_ < len)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Integer percent of bytes read so far, e.g. 3 MiB of 300 MiB gives 1. The
                        // increment callback gets the change since the last report, and exceptions
                        // from either callback are ignored.
                        int progress_ = Convert.ToInt32(100d * size_ / len);
                        if (progress_ != reportedProgress)
                        {
                            try { progressIncrementCallback?.Invoke(checked(progress_ - reportedProgress)); } catch { }
                            try { progressCallback?.Invoke(progress_); } catch { }
                            reportedProgress = progress_;
                        }

                        // async load
                        int read = await source.ReadAsync(swap ? buffer1 : buffer2, 0, bufferSize, token);

                        // The previous write used the other buffer; awaiting it here frees that
                        // buffer before the next iteration reads into it.
                        if (writer != null)
                        {
                            // write to output
                            await writer;
                        }

                        writer = dest.WriteAsync(swap ? buffer1 : buffer2, 0, read, token);

                        swap = !swap;
                        size_ = checked(size_ + read);
                    }

                    // Waits for the last chunk's write, also when the loop ended through
                    // cancellation.
                    if (writer != null)
                    {
                        await writer;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the path unchanged; FromBase64PrefixString does the same, so the pair
        /// round-trips any input.
        /// </summary>
        public static string GetBase64PrefixString(this string path)
        {
            return path;
        }

        public static string FromBase64PrefixString(this string path)
        {
            return path;
        }
    }
}
