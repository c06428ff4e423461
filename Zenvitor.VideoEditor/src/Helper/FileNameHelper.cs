/*
 * Produces file names from a counter, from the current local time or from a pattern, and strips
 * characters that Windows rejects in names. GenerateFileName(FileNameRule) dispatches to the
 * private generators and turns any exception into the name "file". The static indexNum counter is
 * shared by the Number rule and the %c pattern code, so both draw from one sequence under one
 * lock. Once Pattern holds a non-empty value it drives the Pattern rule; while it is empty, that
 * rule falls back to a "Temp_" timestamp name.
 */
using System;
using System.Linq;
using System.Text;

namespace Zenvitor.VideoEditor.Helper
{
    class FileNameHelper
    {
        //事实上，操作系统不允许用户使用任何字符串作为文件名/文件夹名
        //在Windows中，具体来说，微软规定文件名(包括文件夹)不能: 包含以下任意一个字符
        //        正斜杠            /
        //        反斜杠            \
        //        冒号             :
        //        星号             *
        //        问号             ?
        //        引号             "
        //        尖括号          <>
        //        竖线             |
        //       还有一个“看不见的字符”：空格。虽然空格可以出现在文件名的中间，但文件名不能以空格结尾，因此一个完全由空格组成的名字是非法的。

        private static string pattern;

        /// <summary>
        /// 文件名规则模式串
        /// </summary>
        public static string Pattern
        {
            get { return pattern; }
            // Null and empty values are ignored, so a pattern, once set, can be replaced through
            // this property but not cleared.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    pattern = value;
                }
            }
        }

        /// <summary>
        /// 检测非法的文件名字符
        /// </summary>
        public static string FileNameErrorChars => "/\\:,*?\"<>|";

        /// <summary>
        /// 生成下个文件名
        /// </summary>
        /// <param name="fileNameRule">文件名规则</param>
        /// <returns></returns>
        public static string GenerateFileName(FileNameRule fileNameRule)
        {
            string fileName;
            try
            {
                switch (fileNameRule)
                {
                    case FileNameRule.Number:
                        fileName = GetIndexNum().ToString();
                        break;
                    case FileNameRule.Datetime:
                        fileName = GenerateDateTimeFileName();
                        break;
                    case FileNameRule.Pattern:
                        fileName = GenerateFileNameByPattern();
                        break;
                    // Any value outside the three named rules gets the timestamp name.
                    default:
                        fileName = GenerateDateTimeFileName();
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure, such as the OverflowException from GetIndexNum, yields this fixed
                // name, so repeated failures return the same name.
                fileName = "file";
            }

            return fileName;
        }

        /// <summary>
        /// 生成下个文件名
        /// </summary>
        /// <param name="head">头部</param>
        /// <returns></returns>
        public static string GenerateFileName(string head)
        {
            // For example, head "clip" gives "clip_" followed by the timestamp. Two calls within
            // the same millisecond return the same name.
            return head + "_" + GenerateDateTimeFileName();
        }

        /// <summary>
        /// 去掉非法的文件名字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveErrorChars(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(str.Length);
            char[] errorChars = str.ToCharArray();
            // Keeps every character that is not in FileNameErrorChars, in its original order, so
            // "a:b?c" becomes "abc". Spaces, including trailing ones, are kept.
            foreach (var c in errorChars)
            {
                if (FileNameErrorChars.IndexOf(c) == -1)
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Starts at 0, so the first value from GetIndexNum is 1. It lasts for the life of the
        /// process, and nothing here resets it.
        /// </summary>
        private static int indexNum = 0;
        private static object indexNumMutex = new object();

        /// <summary>
        /// 获取下个文件名序号
        /// </summary>
        /// <returns></returns>
        private static int GetIndexNum()
        {
            lock (indexNumMutex)
            {
                // The pre-increment is checked. At int.MaxValue it throws OverflowException before
                // storing, so the counter stays at that value and every later call throws again.
                return checked(++indexNum);
            }
        }

        /// <summary>
        /// 生成下个简单文件名
        /// </summary>
        /// <returns></returns>
        private static string GenerateSimpleFileName()
        {
            return "Temp_" + GenerateDateTimeFileName();
        }

        /// <summary>
        /// 生成下个时间文件名
        /// </summary>
        /// <returns></returns>
        private static string GenerateDateTimeFileName()
        {
            DateTime dt = DateTime.Now;
            // The layout is yyyyMMdd_HHmmss followed by milliseconds. d2 pads milliseconds to at
            // least two digits, so 7 ms gives "07" and 123 ms gives "123", making names 17 or 18
            // characters long.
            return string.Format("{0:d4}{1:d2}{2:d2}_{3:d2}{4:d2}{5:d2}{6:d2}",
                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }

        /// <summary>
        /// 生成下个模式文件名
        /// </summary>
        /// <returns></returns>
        private static string GenerateFileNameByPattern()
        {
            if (string.IsNullOrEmpty(pattern))
            {
                // Used while no pattern has been set, so the Pattern rule still returns a
                // timestamp name.
                return GenerateSimpleFileName();
            }
            else
            {
                return FillPattern();
            }
        }

        /// <summary>
        /// 填充模式串, 得到文件名
        /// </summary>
        /// <returns></returns>
        private static string FillPattern()
        {
            string fileName = pattern;
            bool hasYear = false;    // %Y 年
            bool hasMonth = false;   // %M 月
            bool hasDay = false;     // %D 日
            bool hasHour = false;    // %h 时
            bool hasMinute = false;  // %m 分
            bool hasSecond = false;  // %s 秒
            bool hasCount = false;   // %c 计数

            // 遍历模式串, 标志记录
            for (int i = 0; i < fileName.Length - 1; ++i)
            {
                if (fileName[i] == '%')
                {
                    // Codes are case-sensitive, so %M is the month and %m is the minute. Unknown
                    // codes such as %x stay in the name unchanged.
                    switch (fileName[i + 1])
                    {
                        case 'Y':
                            hasYear = true;
                            break;
                        case 'M':
                            hasMonth = true;
                            break;
                        case 'D':
                            hasDay = true;
                            break;
                        case 'h':
                            hasHour = true;
                            break;
                        case 'm':
                            hasMinute = true;
                            break;
                        case 's':
                            hasSecond = true;
                            break;
                        case 'c':
                            hasCount = true;
                            break;
                        default:
                            break;
                    }
                }
            }

            // 符合模式的子串替换
            DateTime dtNow = DateTime.Now;
            // The time is read once, so all codes describe the same instant. The year is not
            // padded, while the other fields are padded to two digits, so month 3 becomes "03".
            if (true == hasYear)
            {
                fileName = fileName.Replace("%Y", dtNow.Year.ToString());
            }
            if (true == hasMonth)
            {
                fileName = fileName.Replace("%M", string.Format("{0:d2}", dtNow.Month));
            }
            if (true == hasDay)
            {
                fileName = fileName.Replace("%D", string.Format("{0:d2}", dtNow.Day));
            }
            if (true == hasHour)
            {
                fileName = fileName.Replace("%h", string.Format("{0:d2}", dtNow.Hour));
            }
            if (true == hasMinute)
            {
                fileName = fileName.Replace("%m", string.Format("{0:d2}", dtNow.Minute));
            }
            if (true == hasSecond)
            {
                fileName = fileName.Replace("%s", string.Format("{0:d2}", dtNow.Second));
            }
            if (true == hasCount)
            {
                // Replace swaps every %c for one value, so the counter advances once per call.
                // With the counter at 4, "clip_%c_%c" gives "clip_5_5".
                fileName = fileName.Replace("%c", GetIndexNum().ToString());
            }

            return fileName;
        }
    }
}
