/*
 * Gt3 pulls a value out of text made of fields, each a backtick and a two-character key. w uses
 * Gt3 to read, or to insert and replace, ^-separated records in a file named by the command.
 */
using System;
using System.Text;

namespace Updater {
    /// <summary>
    /// 字段读取与本地记录存储
    /// </summary>
    public class data {
        /// <summary>
        /// 读取字段值：`+两位键名，值到下一个`或^或结尾为止
        /// </summary>
        /// <param name="s">文本</param>
        /// <param name="k">两位键名</param>
        /// <returns>字段值，没有时为""</returns>
        public static string Gt3(string s, string k) {
            if (s == null) return "";
            // Only the first match counts. Gt3("`--er`08x", "--") gives "er".
            int i = s.IndexOf("`" + k, StringComparison.Ordinal);
            if (i == -1) return "";
            i += k.Length + 1;
            int j = s.IndexOfAny(new char[] { '`', '^' }, i);
            if (j == -1) return s.Substring(i);
            return s.Substring(i, j - i);
        }

        /// <summary>
        /// 本地记录存储：`22tr 读取，`22trmake 写入；记录以^分隔存于5sys下的{db}\{tb}.jd
        /// </summary>
        /// <param name="t">命令</param>
        /// <returns>tr时返回找到的记录</returns>
        public static string w(string t) {
            // "`dbupdatec`tbver" gives "updatec\ver.jd". FileTools resolves it, and the tests find
            // it under 5sys.
            string fn = Gt3(t, "db") + "\\" + Gt3(t, "tb") + ".jd";
            string ss = Gt3(t, "ss");
            // ss holds key=value. "@i=a" gives k "@i" and v "a".
            int i = ss.IndexOf("=");
            string k = ss.Substring(0, i), v = ss.Substring(i + 1);
            bool tr = Gt3(t, "22") == "tr";
            StringBuilder sb = new StringBuilder();
            foreach (string r in FileTools.ReadText(fn).Split('^')) {
                // A missing file or a leading ^ yields empty pieces, which are skipped.
                if (r == "") continue;
                if (tr) {//读取：只要字段值相同的记录
                    if (Gt3(r, k) == v) sb.Append("^" + r);
                } else if (Gt3(r, k) != v) sb.Append("^" + r);//写入：字段值相同的记录被替换
            }
            if (tr) return sb.Length == 0 ? "" : sb.ToString(1, sb.Length - 1);
            // The new record is everything from the first backtick after `ss.
            // "`ss@i=a`@ia`nw2`vr1" gives "`@ia`nw2`vr1". It is appended last, so a replaced
            // record moves to the end of the file.
            i = t.IndexOf("`", t.IndexOf("`ss", StringComparison.Ordinal) + 1, StringComparison.Ordinal);
            sb.Append("^" + t.Substring(i));
            FileTools.WriteText(sb.ToString(1, sb.Length - 1), fn);
            return "";
        }
    }
}
