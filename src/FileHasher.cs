/*
 * Derives short fingerprints used to compare local files and id lists with values the server
 * sends. Both hashes spread input bytes over twenty slots seeded with the same fixed pattern. Each
 * slot is then mapped modulo 36 onto a letters-then-digits alphabet. filehash also appends the
 * file length in base 36 through intto36.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;


namespace Updater
{
    public class FileHasher
    {





        /// <summary>
        /// 获得文件的hash值  2018-04-02
        /// </summary>
        /// <param name="filename">文件的全路径名</param>
        /// <returns>文件Hash值</returns>
        /// 
        public static string filehash(String filename)
        {

            FileInfo f = new FileInfo(filename);
            // A missing file yields an empty string, so comparing it with an expected hash gives a
            // mismatch unless that value is also empty.
            if (!f.Exists) return "";
            long[] b = { 4, 3, 2, 1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 8, 7, 6, 5, 4, 3, };

            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            int c = fs.ReadByte();
            int d = 0;
            while (c != -1)
            {
                // The slot index advances before each add, so the first byte lands in slot 1, the
                // twentieth in slot 0, and the twenty-first in slot 1 again.
                d++;
                if (d == 20) d = 0;
                b[d] += c;
                c = fs.ReadByte();
            }
            fs.Close();
            fs.Dispose();
            char[] zifuzu2 = new char[20];
            string zm = "abcdefghijklmnopqrstuvwxyz0123456789";
            // Slot sums are never negative, so modulo 36 indexes the table directly. The length
            // suffix follows: a 100-byte file ends in "2s", since 100 = 2×36 + 28.
            for (int a1 = 0; a1 < 20; a1++) zifuzu2[a1] = zm[(int)(b[a1] % 36)];
            //  最后整理返回的数据
            return new string(zifuzu2) + intto36(f.Length, null);
        }
        /// <summary>
        /// 将number转换为base进制   
        /// </summary>
        /// <param name="num">64位数字</param>
        /// <param name="chars">自定义字符模式,可以为null</param>
        /// <returns></returns>
        public static string intto36(long num, string chars)
        {
            if (chars == null || chars == "")
            {
                chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            }
            // Zero needs its own case because the loop below would emit nothing. A negative number
            // also skips the loop and returns an empty string.
            if (num == 0)
                return "0";

            StringBuilder retstr = new StringBuilder();
            while (num > 0)
            {
                // Repeated division produces digits least significant first, and inserting each at
                // position 0 puts the most significant digit first.
                retstr.Insert(0, chars[(int)(num % chars.Length)]);
                num /= chars.Length;
            }

            return retstr.ToString();

        }

        /// <summary>
        /// 计算字符串的Hash值，用来做新版本升级用。
        /// </summary>
        /// <param name="t">传入字符串</param>
        /// <returns>20位字母和数字组成的字符串</returns>
        public static string strhash(string t)
        {
            byte[] b4 = System.Text.Encoding.UTF8.GetBytes(t);
            int[] b = { 4, 3, 2, 1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 8, 7, 6, 5, 4, 3, };
            // The starting slot is the string's character count modulo 20, and the first byte goes
            // to the slot after it.
            int j1 = t.Length % 20;
            int i2 = 0, i3, i4;
            while (i2 < b4.Length)
            {
                j1++;
                if (j1 == 20) j1 = 0;
                // Each byte is split into remainder and quotient by 36. For example 'A' (65) adds
                // 29 to the next slot and 1 to the slot after that. A byte under 36 uses only one
                // slot, so the pointer moves one or two steps per byte.
                i3 = b4[i2] % 36;
                i4 = (b4[i2] - i3) / 36;
                b[j1] += i3;
                if (i4 == 0) { }
                else
                {
                    j1++;
                    if (j1 == 20) j1 = 0;
                    b[j1] += i4;
                }
                i2 += 1;
            }
            char[] zifuzu2 = new char[20];
            string zm = "abcdefghijklmnopqrstuvwxyz0123456789";
            for (i2 = 0; i2 < 20; i2++) zifuzu2[i2] = zm[b[i2] % 36];
            return new string(zifuzu2);
        }


    }
}
