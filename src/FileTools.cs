/*
 * Provides file helpers for the updater: unpacking a gzip-compressed bundle of many files into a
 * folder, big-endian length conversion, path resolution against SysPath, text read and write,
 * byte-wise file comparison, a minute-based time number, and mapping a file path to its .jd data
 * path. dpFile reads its length fields through byteToInt, which decodes the same big-endian form
 * that intToByte emits. ReadText and WriteText resolve relative names through filepath.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;


namespace Updater {
    /// <summary>
    /// 此类主要提供一些函数方法
    /// </summary>
    public class FileTools
    {
        /// <summary>
        /// 程序更新后，将文件包解压。
        /// </summary>
        public static void dpFile(string fn, string toDir) {
            //   试看下载下来的文件
            FileStream a = null, fs = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The whole archive is decompressed into m1 first, so memory use equals the unpacked
            // size. The read loop ends when Read returns 0.
            byte[] by = new byte[1024];
            MemoryStream m1 = new MemoryStream();
            int i;
            using (GZipStream s = new GZipStream(fs, CompressionMode.Decompress)) {
                while (true) {
                    i = s.Read(by, 0, by.Length);
                    if (i > 0) {
                        m1.Write(by, 0, i);
                    } else {
                        break;
                    }
                }
            }
            fs.Close();
            //  再读 目录内容
            m1.Seek(0, SeekOrigin.Begin);
            // The header is one byte n giving the width of a length field, then n big-endian bytes
            // giving the name list's length L, then L bytes of UTF-8 names separated by '|'. For
            // example, bytes 02 01 2C give L = 300.
            int j = m1.ReadByte();
            by = new byte[j];
            m1.Read(by, 0, j);
            j = byteToInt(by);
            by = new byte[j];
            m1.Read(by, 0, j);
            string mul1 = System.Text.Encoding.UTF8.GetString(by);
            string[] mu = mul1.Split('|');
            if (!toDir.EndsWith("\\")) toDir += "\\";
            string baseDir = Path.GetFullPath(toDir);
            int c;
            bool nw;
            FileInfo f;
            byte[] b2;
            // Each record that follows has the same pattern: a width byte, a big-endian length,
            // then that many content bytes. Each record pairs with the name at the same index, and
            // the loop stops early when the stream runs out.
            for (c = 0; c < mu.Length; c++) {
                j = m1.ReadByte();
                if (j == -1) break;//没有文件内容了
                if (c == mu.Length) break;
                by = new byte[j];
                m1.Read(by, 0, j);
                j = byteToInt(by);
                nw = true;
                by = new byte[j];
                m1.Read(by, 0, j);
                f = new FileInfo(toDir + mu[c]);
                // The record's bytes are already consumed here, so skipping a name that resolves
                // outside toDir, such as one climbing out with ..\, keeps later records aligned.
                if (!f.FullName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;//不在目标目录内的文件不写入
                // An existing file is rewritten only if its size or bytes differ. An identical
                // file keeps nw false and is left untouched.
                if (f.Exists) {//如果文件存在
                    if (f.Length != j) f.Delete();//与程序包中的大小不一样，删除
                    else {//如果相同，就得进一步判断
                        b2 = new byte[j];
                        using (a = f.OpenRead()) a.Read(b2, 0, j);
                        a.Close();
                        if (byteEquals(b2, by)) nw = false;
                    }
                }
                if (nw) {//文件写入
                    // Any subfolders named in the entry are created before writing.
                    if (!f.Directory.Exists) f.Directory.Create();
                    using (a = f.OpenWrite()) a.Write(by, 0, j);
                }
                a.Close();
            }
            m1.Close();
            m1.Dispose();
        }
        /// <summary>
        /// 字节数组转为整数
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int byteToInt(byte[] b) {
            // Reads the bytes as big-endian: {1, 44} gives 1×256 + 44 = 300, and an empty array
            // gives 0.
            int i = 0, j = 1;
            for (int c = b.Length - 1; c >= 0; c--) {
                i += j * b[c];
                j *= 256;
            }
            return i;
        }
        /// <summary>
        /// 判断两个byte数组是否相同
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool byteEquals(byte[] b1, byte[] b2) {
            int i = b1.Length;
            if (i != b2.Length) return false;
            for (int a = 0; a < i; a++) {
                if (b1[a] != b2[a]) return false;
            }
            return true;
        }
        /// <summary>
        ///传一个文件名称，查找完整路径全称；
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string filepath(string n)
        {
            //如果是完整路径，就不修改了；
            if (n.StartsWith("\\\\"))
            {
            }
            else if (n.IndexOf(":") == -1 && !n.StartsWith("/"))
            {
                // A name with no drive colon and no leading slash counts as relative and is placed
                // under SysPath. A name starting with \\ is kept as given.
                n = AppState.SysPath + n;
            }
            //路径中反斜杠保持统一
            if (n.StartsWith("\\\\")) n = n.Replace("/", "\\");
            else n = n.Replace("\\", "/");
            // Results starting with \\ use backslashes and all others use forward slashes. For
            // example, a\b.txt becomes C:/x/5sys/a/b.txt when SysPath is C:\x\5sys\.
            return n;
        }

        /// <summary>
        /// 写文本文件
        /// </summary>
        /// <param name="text3"></param>
        /// <param name="filename3"></param>
        public static void WriteText(String text3, String filename3)
        {
            filename3 = filepath(filename3);
            FileInfo f = new FileInfo(filename3);
            // The folder is created outside the try, but errors raised while writing are ignored.
            if (!f.Directory.Exists) f.Directory.Create();
            try
            {
                using (StreamWriter streamWriter = new StreamWriter(filename3, false))
                {
                    streamWriter.Write(text3);
                    streamWriter.Close();
                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// 读文本文件
        /// </summary>
        /// <param name="filename3"></param>
        /// <returns></returns>
        public static String ReadText(String filename3)
        {
            filename3 = filepath(filename3);
            StreamReader streamReader = null;
            FileStream fileStreamReader = null;
            try
            {
                // An empty file, a missing file and a read error all return an empty string.
                if (!File.Exists(filename3)) return "";
                fileStreamReader = new FileStream(filename3, FileMode.Open, FileAccess.Read);
                streamReader = new StreamReader(fileStreamReader);
                string text3 = streamReader.ReadToEnd();
                streamReader.Close();
                fileStreamReader.Close();
                return text3;
            }
            catch
            {
                if (streamReader != null) streamReader.Close();
                if (fileStreamReader != null) fileStreamReader.Close();
            }

            return "";
        }

        /// <summary>
        /// int转byte
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static byte[] intToByte(int c) {
            // Fills a nine-byte buffer from the end, one base-256 digit per pass, then copies out
            // only the used tail. For non-negative input, 300 gives {1, 44} and 0 gives {0}.
            byte[] b = new byte[9];
            byte a1 = 8;
            byte a2;
            while (true) {//有符号的整数变成2进制表达，不处理符号，
                a2 = (byte)(c % (1 << 8));
                b[a1] = a2;
                c = (c - a2) / (1 << 8);
                if (c == 0) break;
                a1--;
            }
            byte[] b2 = new byte[9 - a1];
            for (int a = a1; a < 9; a++) {
                b2[a - a1] = b[a];
            }
            return b2;
        }


        /// <summary>
        /// 以分钟计的当前时间整数
        /// </summary>
        public static int IntTime()
        {
            DateTime mDate = DateTime.Now;
            // Returns a weighted sum of the current local date and time fields. Each month adds a
            // fixed block whatever its number of days.
            return (mDate.Year - 2003) * 535680
                 + (mDate.Month) * 44640
                 + (mDate.Day) * 1440
                 + (mDate.Hour) * 60
                 + (mDate.Minute);
        }

        /// <summary>
        /// 判断两个文件是不是相同
        /// </summary>
        /// <param name="fn1"></param>
        /// <param name="fn2"></param>
        /// <returns></returns>
        public static bool fileSame(string fn1, string fn2)
        {
            FileInfo fi1 = new FileInfo(fn1);
            FileInfo fi2 = new FileInfo(fn2);
            // Returns false for a missing file or differing lengths without opening either file.
            if (!fi1.Exists || !fi2.Exists) return false;
            if (fi1.Length != fi2.Length) return false;
            FileStream fs1 = new FileStream(fn1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            FileStream fs2;
            try
            {
                // If the second file cannot be opened, the first stream is closed before the
                // exception is rethrown.
                fs2 = new FileStream(fn2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch
            {
                fs1.Close();
                throw;
            }
            bool pp = true;
            byte[] by1 = new byte[4024];
            byte[] by2 = new byte[4024];
            while (pp)
            {
                // Compares in chunks of up to 4024 bytes. The loop ends at end of file or at the
                // first differing byte, which leaves pp false.
                int l1 = fs1.Read(by1, 0, by1.Length);
                if (l1 == 0)
                {
                    break;
                }
                fs2.Read(by2, 0, l1);
                //比较两个文件，开始遍历之；
                for (int a1 = 0; a1 < l1; a1++)
                {
                    if (by1[a1] != by2[a1])
                    {
                        pp = false;
                        break;
                    }
                }
            }
            fs1.Close();
            fs2.Close();
            fs1.Dispose();
            fs2.Dispose();
            return pp;
        }


        /// <summary>
        /// 生成一个文件的数据文件的路径全称
        /// </summary>
        /// <param name="ph"></param>
        /// <returns></returns>
        public static string jdpath(string ph) {
            // Forward slashes become backslashes, the last segment is dropped, and the remaining
            // folder part picks the result. The input needs at least one separator. Examples:
            // 5sys\x gives 5sys\j.jd, 5sys\a\f gives 5sys\a.jd, abc\def\x.txt gives abc\5\def.jd,
            // and abc\x gives 5\abc.jd.
            if (ph.IndexOf("/") != -1) ph = ph.Replace("/", "\\");
            //先最后一个路径取下来，并去掉；
            int i = ph.LastIndexOf("\\");
            ph = ph.Substring(0, i);
            if (ph == "5sys") return "5sys\\j.jd";
            else if (ph.StartsWith("5sys\\")) {
                return "5sys\\" + ph.Substring(5) + ".jd";
            }
            else if (ph.EndsWith("\\5")) return ph + "\\j.jd";
            else {
                i = ph.IndexOf("\\") + 1;
                return ph.Substring(0, i) + "5\\" + ph.Substring(i) + ".jd";
            }
        }

    }


}
