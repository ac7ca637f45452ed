/*
 * End-to-end update tests. Each one runs SelfUpdater.Run against the stub server on a free
 * loopback port, then checks the temporary app folder. The published folder holds readme.txt
 * ("new") and 5sys/x.txt ("same") at version "2". Every test builds the options with fa "t", the
 * server URL and a local version, then waits on the static AppState.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UpdateServer;
using Xunit;

namespace Updater.Tests {
    /// <summary>
    /// 每条更新路径都经过 SelfUpdater.Run 和更新服务器替身
    /// </summary>
    public class UpdateTests : IDisposable {
        /// <summary>
        /// Field initializers run for each test instance, so App() resets AppState before every
        /// test.
        /// </summary>
        string app = ToolTests.App(), pub = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/", url;
        int port = freePort();
        Server server;

        public UpdateTests() {
            url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(pub + "5sys");
            File.WriteAllText(pub + "readme.txt", "new");
            File.WriteAllText(pub + "5sys/x.txt", "same");
        }

        public void Dispose() {
            if (server != null) server.Stop();
        }

        static int freePort() {
            // Port 0 makes the OS pick a free port. The port is released at once so the server can
            // bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void serve(string mode) {
            server = Server.Start(port, pub, "2", mode);
        }

        /// <summary>
        /// 本地版本vr，运行SelfUpdater.Run，等到until成立或超时
        /// </summary>
        void run(string vr, Func<bool> until) {
            // fa "t" makes the server file packages under tzip/.
            AppState.UserOptions = "`fat`nt" + url + "`vr" + vr;
            SelfUpdater.Run();
            // The poll runs up to 200 × 50 ms, which is 10 s. The updater log info3 becomes the
            // failure message.
            for (int i = 0; i < 200 && !until(); i++) Thread.Sleep(50);
            Assert.True(until(), AppState.info3);
        }

        static string version() {
            // This reads the vr field of record @i=t in updatec\ver.jd.
            return data.Gt3(data.w("`22tr`dbupdatec`tbver`ss@i=t"), "vr");
        }

        [Fact]
        public void ZipPackageIsDownloadedAndUnpacked() {
            serve("zip");
            run("1", () => AppState.State == 3);
            Assert.Equal("new", File.ReadAllText(app + "readme.txt"));
            Assert.Equal("same", File.ReadAllText(app + "5sys/x.txt"));
            Assert.Equal("2", version());
            //已下载的程序包哈希一致时不再下载
            File.Delete(app + "readme.txt");
            // A package with the served hash is placed at 5sys/5b/t.zip first. The second run then
            // unpacks it without downloading, so progress1 stays 0 and readme.txt comes back.
            new WebClient().DownloadFile(url + "5file/update/tzip/2.zip", app + "5sys/5b/t.zip");
            AppState.State = 1;
            AppState.progress1 = 0;
            SelfUpdater.Run();
            Assert.Equal(3, AppState.State);
            Assert.Equal(0, AppState.progress1);
            Assert.Equal("new", File.ReadAllText(app + "readme.txt"));
        }

        [Fact]
        public void ListFetchesOnlyChangedFiles() {
            // Only readme.txt differs. Paths sort ordinally, ".../5sys/x.txt" before
            // ".../readme.txt", so readme.txt has id 1 and the package name is strhash("|1").
            File.WriteAllText(app + "readme.txt", "old");
            File.WriteAllText(app + "5sys/x.txt", "same");
            serve("list");
            run("1", () => AppState.State == 3);
            Assert.Equal("new", File.ReadAllText(app + "readme.txt"));
            //只请求了readme.txt（替身中的id为1）
            string answer = (string)typeof(SelfUpdater).GetField("answer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(FileHasher.strhash("|1"), data.Gt3(answer, "zi"));
            Assert.Equal("2", version());
            //所有文件都是最新的
            File.Delete(app + "5sys/updatec/ver.jd");
            AppState.State = 1;
            SelfUpdater.Run();
            Assert.Equal("所有文件都是最新的，不需要升级！", AppState.alertstr);
            Assert.Equal(1000, AppState.progress1);
            Assert.Equal("2", version());
        }

        [Fact]
        public void NewUpdaterIsDownloadedAndRestarted() {
            // With new3.exe published, the stub answers tynew unless the request's hs equals its
            // hash. The updater then saves it as 5sys/new2.exe and posts "`tyrestart".
            File.WriteAllText(pub + "5sys/new3.exe", "new updater");
            serve("zip");
            run("1", () => AppState.text == "`tyrestart");
            Assert.Equal("new updater", File.ReadAllText(app + "5sys/new2.exe"));
        }

        [Fact]
        public void CurrentVersionIsNotUpdated() {
            serve("zip");
            // The local version equals the server's, so State stays 1 and nothing is unpacked.
            run("2", () => AppState.progress1 == 999);
            Assert.Equal(1, AppState.State);
            Assert.False(File.Exists(app + "readme.txt"));
        }

        [Fact]
        public void NoServerFails() {
            // Nothing listens on the port, so the run fails with State 2.
            run("1", () => AppState.State == 2);
            Assert.Contains("更新失败，未读取到服务器返回的信息", AppState.alertstr);
        }

        [Theory]
        [InlineData("`ok1`tyxx", "`ok1`tyxx")]
        [InlineData("`ok1`tyzip`zi1`hsbad", "下载的文件检验错误，需重新下载！")]
        [InlineData("`ok1`tynew`hsbad", "下载升级程序出错")]
        [InlineData("`ok1`tylist^`@i1`01a.txt`dr@`hsbad", "更新失败！")]
        public void WrongAnswersFail(string answer, string message) {
            //对每个请求都回答answer的服务器
            HttpListener l = new HttpListener();
            l.Prefixes.Add(url);
            l.Start();
            new Thread(() => {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(answer);
                try {
                    while (true) {
                        HttpListenerContext c = l.GetContext();
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                } catch { }
            }) { IsBackground = true }.Start();
            run("1", () => AppState.State == 2);
            // Closing the listener makes GetContext throw, which ends the answering thread.
            l.Close();
            Assert.Contains(message, AppState.alertstr);
        }

        [Fact]
        public void UnpackLeavesIdenticalFilesAndNeverWritesOutside() {
            serve("list");
            // Ids 0 and 1 are 5sys/x.txt and readme.txt. They are packed under the names "..\x"
            // and "same.txt", because the stub drops the first character of fn.
            string g = new WebClient().DownloadString(url + "b.aspx?g=`11plus`22updatelist`fat^`010.fn`fn@..\\x^`011.fn`fn@same.txt");
            string zip = app + "t.zip", to = app + "to/";
            new WebClient().DownloadFile(url + "5file/update/tzip/" + data.Gt3(g, "zi") + ".zip", zip);
            Directory.CreateDirectory(to);
            File.WriteAllText(to + "same.txt", "new");
            File.SetLastWriteTime(to + "same.txt", new DateTime(2020, 1, 1));
            FileTools.dpFile(zip, to);
            // "..\x" would land at app/x, outside the target folder. same.txt already holds the
            // same bytes, so its write time must stay unchanged.
            Assert.False(File.Exists(app + "x"));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(to + "same.txt"));
        }
    }
}
