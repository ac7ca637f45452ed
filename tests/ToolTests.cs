/*
 * Unit tests for field reading, the record store, hashes and file helpers. App() gives each test a
 * fresh temporary app folder and resets the static AppState that every test shares. That shared
 * static state is why parallel runs are turned off.
 */
using System.IO;
using System.Reflection;
using Updater;
using Xunit;

//AppState 与 SelfUpdater 都是静态的，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests {
    public class ToolTests {
        /// <summary>
        /// 让 AppState 指向一个临时的 app\5sys，返回 app 文件夹（以/结尾）
        /// </summary>
        internal static string App() {
            // The trailing "/" lets tests append file names directly.
            string a = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(a + "5sys");
            // The private static field is set through reflection. pathwork() is then called before
            // any helper resolves a relative name, so those names land in this 5sys.
            typeof(AppState).GetField("thispath3", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, a + "5sys");
            AppState.pathwork();
            // These values are reset so that state left by an earlier test cannot satisfy a later
            // test's wait.
            AppState.State = 1;
            AppState.progress1 = 0;
            AppState.info3 = AppState.alertstr = "";
            AppState.text = null;
            return a;
        }

        [Fact]
        public void Gt3ReadsTheFirstFieldUpToBacktickCaretOrEnd() {
            // The tb value stops at ^, giving "ver" rather than "ver^".
            Assert.Equal("ver", data.Gt3("`22tr`dbupdatec`tbver^`ss@i=7", "tb"));
            Assert.Equal("@i=7", data.Gt3("`22tr`dbupdatec`tbver^`ss@i=7", "ss"));
            // Any two characters work as a key. A key that is not present gives "".
            Assert.Equal("er", data.Gt3("`--er`08x", "--"));
            Assert.Equal("", data.Gt3("`--er`08x", "vr"));
            Assert.Equal("", data.Gt3(null, "vr"));
        }

        [Fact]
        public void RecordStoreReplacesTheRecordOfTheSameIdAndKeepsOthers() {
            string app = App();
            Assert.Equal("", data.w("`22tr`dbupdatec`tbver`ss@i=a"));
            // The third write replaces record a and keeps b. A read for c finds nothing and
            // returns "".
            data.w("`22trmake`dbupdatec`tbver^`ss@i=a`@ia`nw2`vr1");
            data.w("`22trmake`dbupdatec`tbver^`ss@i=b`@ib`nw2`vr5");
            data.w("`22trmake`dbupdatec`tbver^`ss@i=a`@ia`nw2`vr2");
            Assert.Equal("`@ia`nw2`vr2", data.w("`22tr`dbupdatec`tbver`ss@i=a"));
            Assert.Equal("`@ib`nw2`vr5", data.w("`22tr`dbupdatec`tbver`ss@i=b"));
            Assert.Equal("", data.w("`22tr`dbupdatec`tbver`ss@i=c"));
            Assert.True(File.Exists(app + "5sys/updatec/ver.jd"));
        }

        [Fact]
        public void HashesFollowTheirRules() {
            string app = App();
            File.WriteAllText(app + "a", "a");
            Assert.Equal("e2cbabcdefghijihgfed1", FileHasher.filehash(app + "a"));
            // A missing file hashes to "" rather than throwing.
            Assert.Equal("", FileHasher.filehash(app + "none"));
            Assert.Equal("ed1dabcdefghijihgfed", FileHasher.strhash("a"));
            // strhash depends on order, so "|1|2" and "|2|1" give different package names.
            Assert.NotEqual(FileHasher.strhash("|1|2"), FileHasher.strhash("|2|1"));
            Assert.Equal("0", FileHasher.intto36(0, null));
            // 71 = 1×36 + 35, and digit 35 is z. With the alphabet "ab", 2 = 1×2 + 0, giving "ba".
            Assert.Equal("1z", FileHasher.intto36(71, null));
            Assert.Equal("ba", FileHasher.intto36(2, "ab"));
        }

        [Fact]
        public void FileHelpers() {
            string app = App();
            Assert.Equal(AppState.SysPath.Replace("\\", "/") + "a.txt", FileTools.filepath("a.txt"));
            Assert.Equal(app + "b.txt", FileTools.filepath(app + "b.txt"));
            // A UNC path is kept, and its slashes become backslashes.
            Assert.Equal("\\\\pc\\a\\b", FileTools.filepath("\\\\pc\\a/b"));
            FileTools.WriteText("x^y", "d\\e.jd");
            Assert.Equal("x^y", File.ReadAllText(app + "5sys/d/e.jd"));
            Assert.Equal("x^y", FileTools.ReadText("d\\e.jd"));
            Assert.Equal("", FileTools.ReadText("none.jd"));
            File.WriteAllText(app + "1", "same");
            File.WriteAllText(app + "2", "same");
            File.WriteAllText(app + "3", "sane");
            Assert.True(FileTools.fileSame(app + "1", app + "2"));
            Assert.False(FileTools.fileSame(app + "1", app + "3"));
            Assert.False(FileTools.fileSame(app + "1", app + "none"));
            // A file counts as the same as itself. A missing file is never the same as another
            // file.
            Assert.True(FileTools.fileSame(app + "1", app + "1"));
            Assert.Equal("5sys\\j.jd", FileTools.jdpath("5sys\\j.jd"));
            Assert.Equal("5sys\\a.jd", FileTools.jdpath("5sys/a\\j.jd"));
            Assert.Equal("x\\5\\j.jd", FileTools.jdpath("x\\5\\j.jd"));
            Assert.Equal("x\\5\\y\\z.jd", FileTools.jdpath("x\\y\\z\\j.jd"));
            // Bytes are big-endian with no leading zeros: 65791 = 1×65536 + 0×256 + 255.
            Assert.Equal(new byte[] { 1, 0, 255 }, FileTools.intToByte(65791));
            Assert.Equal(65791, FileTools.byteToInt(FileTools.intToByte(65791)));
            // Arrays of different lengths are unequal even when the shorter one is a prefix of the
            // longer.
            Assert.False(FileTools.byteEquals(new byte[] { 1, 2 }, new byte[] { 1 }));
            Assert.False(FileTools.byteEquals(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
        }
    }
}
