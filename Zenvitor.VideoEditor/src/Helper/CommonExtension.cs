/*
 * Extension helpers shared across the editor for geometry scaling, enum descriptions, undo
 * recording, embedded-resource lookup, CRC text, rectangle conversion, frame/second conversion,
 * file comparison and decimal logarithms. Most methods are stateless, but three static fields are
 * shared by every caller: the Calling key list used by both SetPropertyEx overloads, one Crc32
 * instance used by GetCRC, and the transaction field used by RunAsTransition. The decimal
 * logarithm helpers depend on one another: Log reduces its input and calls NegativeLog, which uses
 * Sqrt inside an arithmetic-geometric mean loop, and Log10 divides Log's result by the ln10 field.
 */
using Zenvitor.Infrastructure.Api;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Undo;
using GuiLabs.Undo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor.Helper
{
    internal static class CommonExtension
    {
        /// <summary>
        /// Size的等比缩放
        /// </summary>
        /// <param name="size"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static Size Scale(this Size size, double scale)
        {
            // Uniform scaling reuses the two-factor overload with the same factor on both axes,
            // e.g. 100x50 scaled by 1.5 gives 150x75.
            return size.Scale(scale, scale);
        }
        /// <summary>
        /// Size的不等比缩放
        /// </summary>
        /// <param name="size"></param>
        /// <param name="scalex"></param>
        /// <param name="scaley"></param>
        /// <returns></returns>
        public static Size Scale(this Size size, double scalex, double scaley)
        {
            return new Size(size.Width * scalex, size.Height * scaley);
        }
        /// <summary>
        /// Point不等比缩放
        /// </summary>
        /// <param name="point"></param>
        /// <param name="scalex"></param>
        /// <param name="scaley"></param>
        /// <returns></returns>
        public static Point Scale(this Point point, double scalex, double scaley)
        {
            // Each coordinate is multiplied independently, so (10,20) with factors 2 and 0.5 gives
            // (20,10); a negative factor mirrors that axis.
            return new Point(point.X * scalex, point.Y * scaley);
        }
        /// <summary>
        /// Point等比缩放
        /// </summary>
        /// <param name="point"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static Point Scale(this Point point, double scale)
        {
            return point.Scale(scale, scale);
        }
        /// <summary>
        /// 设计图片矩形的缩放
        /// </summary>
        /// <param name="src_rect">需缩放的矩形</param>
        /// <param name="Host">容器大小</param>
        /// <param name="container">目标大小</param>
        /// <returns></returns>
        public static Rect Scale(this Rect src_rect, Size Host, Size container)
        {
            // The smaller of the two ratios maps Host into container without overflowing either
            // side, e.g. Host 1920x1080 into container 800x600 gives min(0.556, 0.417) = 0.417.
            double scale = Math.Min(container.Height / Host.Height, container.Width / Host.Width);
            // The result is scaled about the Host origin only; any centering offset must be added
            // by the caller, as the ref overload below computes.
            return new Rect(src_rect.X * scale, (int)(src_rect.Y * scale), (int)(src_rect.Width * scale), (int)(src_rect.Height * scale));
        }
        /// <summary>
        /// 等比缩放目标为容器，与DockPanel默认缩放方式一至
        /// </summary>
        /// <param name="src"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        public static Size Scale(this Size src, Size container)
        {
            // Fits src inside container keeping its aspect ratio, e.g. 1920x1080 into 960x720
            // takes min(0.5, 0.667) = 0.5 and returns 960x540.
            double scale = Math.Min(container.Width / src.Width, container.Height / src.Height);
            return new Size(src.Width * scale, src.Height * scale);
        }
        /// <summary>
        /// 设计图片矩形的缩放
        /// </summary>
        /// <param name="src_rect">需缩放的矩形</param>
        /// <param name="Host">容器大小</param>
        /// <param name="container">目标大小</param>
        /// <returns></returns>
        public static Rect Scale(this Rect src_rect, Size Host, Size container, ref Point offset)
        {
            // Same factor as the overload without an offset, e.g. 0.417 for Host 1920x1080 into
            // container 800x600.
            double scale = Math.Min(container.Height / Host.Height, container.Width / Host.Width);
            // The incoming offset value is ignored and overwritten with the margin that centers
            // the scaled Host in the container; for the example above the scaled Host is 800x450,
            // so offset becomes (0, 75).
            offset = new Point((container.Width - Host.Width * scale) / 2, (container.Height - Host.Height * scale) / 2);
            return new Rect(src_rect.X * scale, (int)(src_rect.Y * scale), (int)(src_rect.Width * scale), (int)(src_rect.Height * scale));
        }

        /// <summary>
        /// 获取枚举的描述
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerationValue"></param>
        /// <returns></returns>
        public static string GetDescription<T>(this T enumerationValue)
            where T : struct
        {
            // T is only constrained to struct, so enum-ness is checked at run time and any other
            // struct throws ArgumentException.
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            // Looks up the field named by ToString; a combined flags value such as "A, B" or an
            // undefined numeric value names no field, so it falls through to the plain ToString
            // text.
            System.Reflection.MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                // Only the first DescriptionAttribute declared directly on the field is used;
                // without one the value's name is returned.
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
                }
            }

            return enumerationValue.ToString();
        }
        /// <summary>
        /// Keys of SetPropertyEx calls currently in progress; both overloads add to and remove from
        /// this one list.
        /// </summary>
        private static List<string> Calling = new List<string>();

        /// <summary>
        /// 扩展ActionManager记录对象属性更改
        /// 被扩展对象需要实现IUndoable
        /// </summary>
        /// <param name="actionManager"></param>
        /// <param name="instance"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SetPropertyEx(this GuiLabs.Undo.ActionManager actionManager, object instance, string propertyName, object value, object oldvalue)
        {
            // The key joins manager, instance and property, so a nested call for the same property
            // on the same object and manager returns at once instead of recording a second action
            // while the first is still being executed.
            var hash = actionManager.GetHashCode() + "." + instance.GetHashCode() + "." + propertyName;
            if (Calling.Contains(hash))
            {
                return;
            }
            Calling.Add(hash);

            // An action is recorded only when the manager reports no current action; otherwise the
            // change is not recorded at all.
            if (actionManager.CurrentAction == null)
            {
                var pa = new SetPropertyActionEx(instance, propertyName, value, oldvalue);

                // Executing the action can set the property again and re-enter this method; the
                // key added above makes that nested call a no-op.
                actionManager.Execute(pa);
            }

            // Removing the key lets later, separate changes to the same property be recorded
            // again.
            Calling.Remove(hash);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SetPropertyEx(this ActionManagerEx actionManager, object instance, object value, object oldvalue, [CallerMemberName] string propertyName = "")
        {
            var hash = actionManager.GetHashCode() + "." + instance.GetHashCode() + "." + propertyName;
            if (Calling.Contains(hash))
            {
                return;
            }
            Calling.Add(hash);

            if (actionManager.CurrentAction == null)
            {
                var pa = new SetPropertyActionEx(instance, propertyName, value, oldvalue);

                // Unlike the overload above, the action is handed to RecordActionEx rather than
                // Execute.
                actionManager.RecordActionEx(pa);
            }

            Calling.Remove(hash);
        }

        /// <summary>
        /// 在当前域中查找资源是否存在
        /// </summary>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        public static bool ExistsResource(this string resourcePath)
        {
            // Null, empty or whitespace input returns false without opening any resource.
            if (!string.IsNullOrWhiteSpace(resourcePath))
            {
                var current = System.Reflection.Assembly.GetExecutingAssembly();
                // Reads the "<assembly name>.g.resources" manifest stream of the executing
                // assembly; if it is absent the result is false.
                var tempName = current.GetName().Name + ".g.resources";

                using (var stream = current.GetManifestResourceStream(tempName))
                {
                    if (stream != null)
                    {
                        using (var reader = new System.Resources.ResourceReader(stream))
                        {
                            // The Uri constructor needs an absolute URI, so a relative path throws
                            // UriFormatException; its local path is stripped of leading slashes,
                            // backslashes and spaces before matching.
                            string uri = new Uri(resourcePath).LocalPath.TrimStart('\\', '/', ' ');
                            // Linear scan over all entries, comparing keys to the path ordinally
                            // and ignoring case.
                            return reader.OfType<System.Collections.DictionaryEntry>().Any(entry => string.Equals(entry.Key as string, uri, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }
            }
            return false;
        }


        #region 资源文件中的资源是否存在
        /// <summary>
        /// 检查指定的资源路径是否存在
        /// </summary>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        public static bool ResourceExists(this string resourcePath)
        {
            // Checks this class's own assembly.
            return ResourceExists(typeof(CommonExtension).Assembly, resourcePath);
        }

        /// <summary>
        /// 检查指定的资源路径是否存在
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        public static bool ResourceExists(System.Reflection.Assembly assembly, string resourcePath)
        {
            // Only the query is lower-cased; keys are compared with default object equality, which
            // for strings is ordinal and case-sensitive, so only keys stored in lower case can
            // match, and a null path throws.
            return GetResourcePaths(assembly).Contains(resourcePath.ToLower());
        }
        /// <summary>
        /// 获取指定的程序集中所有的资源路径
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static IEnumerable<object> GetResourcePaths(System.Reflection.Assembly assembly)
        {
            // The lookup uses the calling thread's current culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string resourceSetName = assembly.GetName().Name + ".g";
            ResourceManager resourceManager = new System.Resources.ResourceManager(resourceSetName, assembly);
            try
            {
                // With tryParents set, the resource set falls back through parent cultures when
                // the exact culture has none.
                ResourceSet resourceSet = resourceManager.GetResourceSet(culture, true, true);
                foreach (System.Collections.DictionaryEntry entry in resourceSet)
                {
                    // This is an iterator, so the ResourceManager is only created when enumeration
                    // starts, and keys are produced one at a time.
                    yield return entry.Key;
                }
            }
            finally
            {
                // Runs when enumeration finishes or the enumerator is disposed early, e.g. when
                // Contains finds a match and stops.
                resourceManager.ReleaseAllResources();
            }
        }
        #endregion

        #region CRC32生成

        /// <summary>
        /// CRC32
        /// </summary>
        static Crc32 crc32 = new Crc32();

        /// <summary>
        /// 生成CRC32
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetCRC(this string source)
        {
            // Null or empty input returns an empty string without hashing.
            if (string.IsNullOrEmpty(source))
            {
                return string.Empty;
            }

            // Copies the raw UTF-16 code units in memory order, two bytes per char, so "ab" hashes
            // four bytes rather than an encoded byte form.
            byte[] bytes = new byte[source.Length * sizeof(char)];
            System.Buffer.BlockCopy(source.ToCharArray(), 0, bytes, 0, bytes.Length);
            System.Text.StringBuilder hex = new System.Text.StringBuilder();

            foreach (byte item in crc32.ComputeHash(bytes))
            {
                // Each hash byte becomes two hex digits, e.g. 10 becomes "0a"; the "x2" format
                // already yields lower case.
                hex.Append(item.ToString("x2").ToLower());
            }

            return hex.ToString();
        }

        #endregion

        #region Rect类型To Rectangle类型

        /// <summary>
        /// Rect To Rectangle
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static Rectangle ToRectangle(this Rect rect)
        {
            // Convert.ToInt32 on a double rounds to nearest with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4, and a value outside the int range throws OverflowException.
            return new Rectangle(Convert.ToInt32(rect.Left), Convert.ToInt32(rect.Top), Convert.ToInt32(rect.Width), Convert.ToInt32(rect.Height));
        }

        #endregion

        #region Rectangle Extension
        /// <summary>
        /// 将矩形坐标转换为遮罩的脚本
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static string ToScript(this Rectangle rect)
        {
            // Produces "left,top,width,height", e.g. "10,20,300,200".
            return string.Format("{0},{1},{2},{3}", rect.Left, rect.Top, rect.Width, rect.Height);
        }
        #endregion
        #region TrackItem extions

        public static double FrameToSecond(this Model.Track.TrackItem trackitem, Decimal frame)
        {
            // Seconds are frames divided by the shared frame rate, e.g. at a rate of 25, frame 50
            // gives 2.0; a zero rate throws DivideByZeroException in decimal division.
            return Convert.ToDouble(frame / Model.Track.TrackBasedObject.FrameRate.Value);
        }
        public static double SecondToFrame(this Model.Track.TrackItem trackitem, Decimal second)
        {
            // Frames are seconds times the shared frame rate, e.g. at 25, 2 seconds gives 50.0.
            return Convert.ToDouble(second * Model.Track.TrackBasedObject.FrameRate.Value);
        }

        public static double FrameToSecond(this Model.Track.TrackItem trackitem, double frame)
        {
            // Converting the double to decimal throws OverflowException for NaN, infinity or
            // values beyond decimal range.
            return trackitem.FrameToSecond(Convert.ToDecimal(frame));
        }
        public static double SecondToFrame(this Model.Track.TrackItem trackitem, double second)
        {
            return trackitem.SecondToFrame(Convert.ToDecimal(second));
        }

        public static double FrameToSecond(this Model.Track.TrackItem trackitem, int frame)
        {
            return trackitem.FrameToSecond(Convert.ToDecimal(frame));
        }
        public static double SecondToFrame(this Model.Track.TrackItem trackitem, int second)
        {
            return trackitem.SecondToFrame(Convert.ToDecimal(second));
        }

        #endregion

        /// <summary>
        /// 比较两个文件内容是否一致
        /// </summary>
        /// <param name="file1"></param>
        /// <param name="file2"></param>
        /// <returns></returns>
        public static bool FileCompare(string file1, string file2)
        {
            // Identical path strings return true without opening either file; different strings
            // that name the same file are still compared by content.
            if (file1 == file2) return true;
            // 判断两个文件内容是否相同
            int file1byte;
            int file2byte;
            // FileMode.Open throws if either file does not exist.
            System.IO.FileStream fs1 = new System.IO.FileStream(file1, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            System.IO.FileStream fs2 = new System.IO.FileStream(file2, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            //通知判断文件长度
            if (fs1.Length != fs2.Length)
            {
                // 关闭文件
                fs1.Close();
                fs2.Close();
                return false;
            }
            //循环判断文件是否一致
            do
            {
                // 逐个字节进行比较
                file1byte = fs1.ReadByte();
                // The loop stops at the first differing byte or when both streams return -1
                // together, which only happens after the equal-length check; the result is true
                // only in the second case.
                file2byte = fs2.ReadByte();
            }
            while ((file1byte == file2byte) && (file1byte != -1));
            // 关闭文件
            fs1.Close();
            fs2.Close();
            // 返回比较结果
            return ((file1byte - file2byte) == 0);
        }

        /// <summary>
        /// 执行undo姿态动作
        /// 流程：将RecordAction置为TRUE，记录Undo
        /// </summary>
        /// <param name="action"></param>
        static GuiLabs.Undo.Transaction undoTransaction = null;
        /// <summary>
        /// The transaction is kept in a static field shared by all calls; the action runs while it
        /// is open, and it is then disposed and the field cleared.
        /// </summary>
        public static void RunAsTransition(Action action)
        {
            // Recording is switched on before the transaction is created so the action's changes
            // are captured.
            App.ActionManager.IsRecording = true;
            undoTransaction = GuiLabs.Undo.Transaction.Create(App.ActionManager, false);
            action();
            if (undoTransaction != null)
            {
                undoTransaction.Dispose();
            }
            undoTransaction = null;
        }

        #region 以10为底的Log函数

        static readonly decimal pi2 = new decimal(-2090025390, 371749130, -888845716, false, 0x1c);
        static readonly decimal ln10 = new decimal(-1616472269, 336900640, 1248233880, false, 0x1c);
        /// <summary>
        /// eps2 is 1e-14 and eps1 its square, 1e-28; eps1 ends the series in NegativeLog and eps2
        /// ends its mean loop.
        /// </summary>
        static readonly decimal eps2 = new decimal(1, 0, 0, false, 0x0e);
        static readonly decimal eps1 = eps2 * eps2;
        public static decimal Sqrt(this decimal x)
        {
            // Negative input throws; zero returns zero directly, which also avoids dividing by
            // zero in the refinement step.
            if (x < decimal.Zero)
                throw new ArgumentException("Must be nonnegative");
            else if (x == decimal.Zero)
                return decimal.Zero;
            // The double square root gives an estimate to about 15 digits; one Newton step (r +
            // x/r)/2 refines it toward decimal precision, e.g. for 2 it averages r and 2/r.
            decimal result = (decimal)Math.Sqrt((double)x);
            return (result + x / result) / 2m;
        }
        public static decimal Log10(this decimal x)
        {
            // Converts the natural logarithm by dividing by the ln10 field.
            return Log(x) / ln10;
        }
        public static decimal Log(this decimal x)
        {
            // Zero and negative input throw; exactly one returns zero without any series work.
            if (x <= decimal.Zero)
                throw new ArgumentException("Must be positive");
            else if (x == decimal.One)
                return decimal.Zero;

            // Scales x into the range (0.01, 0.1] by powers of ten while counting them, e.g. 5
            // becomes 0.05 after two divisions, so Log(5) = 2 * ln10 - NegativeLog(0.05).
            int ln10Multiple = 0;
            while (x > 0.1m)
            {
                x /= 10;
                ln10Multiple++;
            }
            while (x <= 0.01m)
            {
                x *= 10;
                ln10Multiple--;
            }

            return ln10Multiple * ln10 - NegativeLog(x);
        }
        private static decimal NegativeLog(decimal q)
        {
            decimal tmpNumeratorSum = q;
            decimal tmpDenominatorSum = q;

            decimal n = q;
            decimal tmp = q * q;
            decimal tmp2 = tmp * q;

            bool isOdd = true;
            // Each pass multiplies n by the next odd power of q, so n runs over q^4, q^9, q^16,
            // q^25 and so on (exponents are squares). The numerator sum alternates signs (q - q^4
            // + q^9 - ...), the denominator sum does not. For q = 0.05 the q^25 term is far below
            // eps1, so only three terms are added after q.
            while ((n = n * tmp2) > eps1)
            {
                tmpNumeratorSum += (isOdd = !isOdd) ? n : -n;
                tmpDenominatorSum += n;
                tmp2 *= tmp;
            }

            // res and den turn the two sums into series in q, and their ratio x gives the starting
            // pair 1 and sqrt(1 - x^4) for the mean loop below.
            decimal res = decimal.One - 2m * tmpNumeratorSum;
            decimal den = decimal.One + 2m * tmpDenominatorSum;
            decimal x = res / den;
            decimal A = decimal.One;
            decimal B = Sqrt(decimal.One - x * x * x * x);
            // Arithmetic-geometric mean: A takes the average and B the square root of the product
            // until they differ by at most eps2.
            while ((A - B) > eps2)
            {
                decimal prevA = A;
                decimal prevB = B;
                A = (prevA + prevB) / 2m;
                B = Sqrt(prevA * prevB);
            }

            // Combines the converged mean with the pi2 field and den squared to give the positive
            // logarithm magnitude that Log subtracts.
            return pi2 / (A + B) / den / den;
        }
        #endregion
    }
}
