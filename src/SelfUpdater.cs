/*
 * Runs one update pass against the server and reports through AppState. Run reads faid and the URL
 * prefix from UserOptions and sends a request carrying the hash of 5sys\new3.exe. It then branches
 * on the reply's ty: unpack a cached zip, download a zip, compare files first in listrun, fetch a
 * new updater, or stop as already current. Zip downloads run asynchronously; downend passes the
 * bytes to success, which checks the hash and calls dfile to unpack and record the version. The
 * answer field holds the latest reply, and er marks failure with State 2.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace Updater
{
    /// <summary>
    /// 版本升级  固定为5sys\new3.exe
    /// </summary>
    public class SelfUpdater
    {
        static WebClient netd;
        /// <summary>
        /// Holds the latest server reply. listrun replaces it with the update-list reply, so
        /// downzip and success then read that reply's zi and hs.
        /// </summary>
        static string answer = null;
        /// <summary>
        /// 文件更新模式，第二种更新方式，先验证文件格式
        /// </summary>
        public static void Run()
        {
            AppState.faid = data.Gt3(AppState.UserOptions, "fa");
            AppState.webaddress = data.Gt3(AppState.UserOptions, "nt");
            //   先尝试本地更新用的数据文件
            data.w("`22tr`dbupdatec`tbver`ss@i=" + AppState.faid);
            //服务器不带文件名升级，`11plus`22update1
            AppState.webaddress = data.Gt3(AppState.UserOptions, "nt");
            string url = AppState.webaddress + "b.aspx?g=`11plus`22update1`vr" + data.Gt3(AppState.UserOptions, "vr") + "`fa" + AppState.faid + "`hs" + FileHasher.filehash(AppState.path3 + "5sys\\new3.exe");
            answer = WebHelper.httpget(url, null);
            AppState.text = "`tytitle`01更新程序 本地版本：" + data.Gt3(AppState.UserOptions, "vr") + " 服务器上版本：" + data.Gt3(answer, "vr");

            //头部信息处理
            string head = "";
            // Only the text before the first ^ is checked for ok; the rest holds the per-file
            // records that listrun parses.
            int l1 = answer.IndexOf("^");
            if (l1 == -1) head = answer; else head = answer.Substring(0, l1);
            if (data.Gt3(head, "ok") != "1")
            {
                er(url + "\r\n更新失败，未读取到服务器返回的信息，可能是网络原因，或是服务器故障！");
                return;
            }
            string ty = data.Gt3(head, "ty");
            switch (ty)
            {
                case "zip":
                    AppState.LogMessage("开始下载更新文件。");
                    AppState.text = "`tyinfo`08" + data.Gt3(answer, "08");
                    FileInfo fz = new FileInfo(AppState.SysPath + "5b\\" + AppState.faid + ".zip");
                    // A cached zip whose hash already equals the reply's hs is unpacked without
                    // downloading again.
                    if (FileHasher.filehash(fz.FullName) == data.Gt3(answer, "hs")) {//如果本地已存在，则不下载。
                        dfile();
                    } else downzip();
                    break;
                case "list":
                    AppState.LogMessage("开始进行本地文件比较");
                    listrun();
                    break;
                case "new":
                    AppState.LogMessage("发现更新程序本身有新版本，下载更新程序");
                    downnew3();
                    break;
                case "isnew":
                    AppState.LogMessage("当前已经是最新版本，无需升级！");
                    // progress1 values mark phases: 150 to 850 while downloading, 900 after it,
                    // 999 when already current, and 1000 when listrun finds nothing to change.
                    AppState.progress1 = 999;//数字做纪念
                    break;
                default:
                    er(url + "\r\n" + answer);
                    break;
            }

        }
        /// <summary>
        /// 特殊情况下下载新的升级程序包
        /// </summary>
        private static void downnew3()
        {
            FileInfo fi = new FileInfo(AppState.SysPath + "/new2.exe");
            if (fi.Exists) fi.Delete();
            string a = WebHelper.downfile(AppState.webaddress + "b.b.aspx?g=`11client`22new2`fa" + AppState.faid, fi.FullName);
            if (data.Gt3(a, "--") == "er")
            {
                er(data.Gt3(a, "08"));
                return;
            }
            // The downloaded updater must hash to the first reply's hs value. Otherwise the
            // failure message includes both hashes and the whole reply.
            if (FileHasher.filehash(fi.FullName) != data.Gt3(answer, "hs"))
            {
                er("下载升级程序出错，下载后的大小与验证的大小不一致，请重试或检查网络情况！\r\n" + FileHasher.filehash(fi.FullName) + "\r\n" + data.Gt3(answer, "hs") + "\r\n" + answer);
                return;
            }
            // On success this path changes only AppState.text and does not set State.
            AppState.text = "`tyrestart";
        }
        /// <summary>
        ///开始下载升级包
        /// </summary>
        public static void downzip() {
            netd = new WebClient();
            netd.DownloadDataCompleted += new DownloadDataCompletedEventHandler(downend);
            netd.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downprogress);
            // The call returns at once and downend runs when the transfer finishes. The zip name
            // is the reply's zi value, which after listrun equals the id-list hash.
            netd.DownloadDataAsync(new Uri(AppState.webaddress + "5file/update/" + AppState.faid + "zip/" + data.Gt3(answer, "zi") + ".zip"));
            //取100,150作为下载包的范围
            AppState.progress1 = 150;
            return;

        }
        /// <summary>
        /// 下载完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void downend(object sender, DownloadDataCompletedEventArgs e)
        {
            // Errors go to failure and on to er; otherwise the whole downloaded body goes to
            // success.
            if (e.Error != null)
            {
                failure(e.Error);
                return;
            }
            success(e.Result);
        }
        public static void listrun()
        {
            //计算条时用的；
            string[] mu = answer.Split('^');
            string mus1 = "";
            string mus2 = "";
            int c1;

            string ty, fn, cid, xx, hs, hs2, fn1;
            //验证本地文件与网站上文件是否一致
            int i3;
            //  01=文件名，fn=目标文件名，hs=哈希值，dr=目录，ty=文件类型
            for (c1 = 1; c1 < mu.Length; c1++)
            {
                cid = data.Gt3(mu[c1], "@i");
                if (cid == "" || cid == "upupnew2") continue;//并不一定需要升级本程序
                xx = data.Gt3(mu[c1], "01");
                fn = data.Gt3(mu[c1], "fn");
                ty = data.Gt3(mu[c1], "ty");
                if (ty == "jd")
                {
                    fn = "j.jd";
                }
                // An empty fn takes the 01 name, and an fn without a dot borrows the 01 name's
                // extension. For example, fn cfg with 01 main.ini and dr conf yields conf\cfg.ini.
                if (fn == "")
                {
                    fn = xx;
                }
                else
                {
                    if (fn.IndexOf(".") == -1)
                    {
                        i3 = xx.LastIndexOf(".");
                        if (i3 != -1) fn += xx.Substring(i3);
                    }
                }
                //生成数据文件的路径名
                if (fn.StartsWith("@"))
                {
                    // A leading @ means the rest is already a path relative to path3.
                    fn = fn.Substring(1);
                }
                else if (fn.IndexOf("\\") == -1)
                {
                    fn1 = data.Gt3(mu[c1], "dr");
                    // A dr of "@" means the root of path3. A j.jd name is passed through jdpath to
                    // get its .jd data path.
                    if (fn1 == "@") fn1 = ""; else fn1 += "\\";
                    if (fn == "j.jd")
                        fn = FileTools.jdpath(fn1 + fn);
                    else
                        fn = fn1 + fn;
                }
                hs = FileHasher.filehash(AppState.path3 + fn);
                hs2 = data.Gt3(mu[c1], "hs");
                // Only records whose local hash under path3 differs from the record's hs are
                // collected: ids go into mus1 as |id, and request fields go into mus2.
                if (hs != hs2)
                {
                    mus1 = mus1 + "|" + cid;
                    mus2 = mus2 + "^`01" + cid + ".fn`fn@" + fn;
                }
            }
            //需要更新的文件服务器端的id列表
            if (mus2 == "")
            {
                //格式化数据结束，若有版本号，就更新升级程序中的版本号
                xx = data.Gt3(answer, "vr");
                // With nothing to fetch, the version is recorded if the reply gave one. The
                // outcome still goes through er, so State becomes 2 alongside progress 1000.
                if (xx != "" && xx != "0")
                    data.w("`22trmake`dbupdatec`tbver^`ss@i=" + AppState.faid + "`@i" + AppState.faid + "`nw2`vr" + xx);
                er("所有文件都是最新的，不需要升级！");
                AppState.progress1 = 1000;
                return;
            }
            //计算服务器端提交过来的条码，用hash值作校验
            string idhash = FileHasher.strhash(mus1);
            string url = AppState.webaddress + "b.aspx?g=`11plus`22updatelist`vr" + data.Gt3(AppState.UserOptions, "vr") + "`fa" + AppState.faid + "`hs" + idhash + mus2;
            answer = WebHelper.httpget(url, null);
            // Downloading starts only if the server echoes the id-list hash in zi; that value then
            // names the zip in downzip.
            if (data.Gt3(answer, "zi") == idhash)
            {//需要更新的条码验证成功了才开始下载
                downzip();
            }
            else
            {//文件格式生成的插件和服务器端的不一致
                er("更新失败！");
            }
        }
        /// <summary>
        /// 下载“文件/块状“成功了
        /// </summary>
        /// <param name="p"></param>
        static void success(byte[] p) {
            //补进度
            AppState.progress1 = 900;
            //保存文件，zip文件
            FileInfo fb = new FileInfo(AppState.SysPath + "5b\\" + AppState.faid + ".zip");
            // Any old cached zip is deleted first, so the CreateNew open below does not fail on an
            // existing file.
            if (fb.Exists) fb.Delete(); else if (!fb.Directory.Exists) fb.Directory.Create();
            FileStream fs1 = new FileStream(fb.FullName, FileMode.CreateNew);
            fs1.Write(p, 0, p.Length);
            fs1.Close();
            Thread.Sleep(11);
            // Refresh reloads the cached FileInfo so that Exists reflects the write just done.
            fb.Refresh();
            if (!fb.Exists)
            {
                er("写入文件失败！");
            }
            else if (FileHasher.filehash(fb.FullName) != data.Gt3(answer, "hs"))
            {
                er("下载的文件检验错误，需重新下载！");
            }
            else
                dfile();

        }
        /// <summary>
        /// 解压文件；
        /// </summary>
        static void dfile() {
            try {
                // Unpacks into path3, the parent of the startup folder, and deletes the zip only
                // after unpacking succeeds. Any exception goes to er and skips the version record.
                FileTools.dpFile(AppState.SysPath + "5b\\" + AppState.faid + ".zip", AppState.path3);
                Thread.Sleep(11);
                FileInfo fb = new FileInfo(AppState.SysPath + "5b\\" + AppState.faid + ".zip");
                if (fb.Exists) fb.Delete();
            } catch (Exception e) {
                er(e.Message);
                return;
            }
            data.w("`22trmake`dbupdatec`tbver^`ss@i=" + AppState.faid + "`@i" + AppState.faid + "`nw2`vr" + data.Gt3(answer, "vr"));
            AppState.LogMessage("更新完成。");
            // State 3 marks a finished update.
            AppState.State = 3;

        }
        /// <summary>
        /// 下载“文件/块状" 失败了
        /// </summary>
        /// <param name="exception"></param>
        static void failure(Exception exception)
        {
            er("出错：" + exception.Message);
        }

        /// <summary>
        /// 下载“文件/块状“过程中的实时反馈
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void downprogress(object sender, DownloadProgressChangedEventArgs e)
        {
            long a;
            // A total of 3333 bytes or less, including an unknown total reported as -1, shows a
            // fixed 10. Otherwise received bytes scale onto 0 to 700: 5 MB of 10 MB gives 350, so
            // progress is 500.
            if (e.TotalBytesToReceive > 3333)
            {
                a = e.BytesReceived * 700 / e.TotalBytesToReceive;
            }
            else
            {
                a = 10;
            }

            AppState.progress1 = 150 + (int)a;
        }
        static void er(string e)
        {
            // Every failure is logged, kept in alertstr for display, and signalled by State 2.
            AppState.LogMessage(e);
            AppState.alertstr = e;
            AppState.State = 2;
        }

    }
}
