using System;
using System.IO;
using System.Text;
using System.Net;

namespace Updater {
    class WebHelper {

        /// <summary>
        /// 从网站上提取信息
        /// </summary>
        /// <param name="url3"></param>
        /// <param name="encoding3"></param>
        /// <returns></returns>
        public static string httpget(string url3, string encoding3) {
            if (url3.LastIndexOf(":", 11) == -1)
                url3 = AppState.webaddress + url3;
            WebClient webclient = new WebClient();
            string ss1 = "";
            try {
                // Uses the named encoding when one is given, otherwise UTF-8. Any error during the
                // request leaves the result as an empty string.
                if (encoding3 != null && encoding3 != "") {
                    webclient.Encoding = Encoding.GetEncoding(encoding3);
                }
                else webclient.Encoding = Encoding.UTF8; //程序编码方式
                ss1 = webclient.DownloadString(url3);
            }
            catch {
            }
            webclient.Dispose();
            return ss1;
        }




        /// <summary>
        /// 下载文件，传网址和本地路径进来；
        /// </summary>
        /// <param name="url"></param>
        /// <param name="savepath"></param>
        /// <returns></returns>
        public static string downfile(string url, string savepath) {
            if (url.LastIndexOf(":", 11) == -1)
                url = AppState.webaddress + url;
            //网址里面不能是反斜杠
            url = url.Replace("\\", "/");
            // savepath goes through filepath, so a relative name lands under SysPath. An existing
            // file is deleted before downloading.
            FileInfo f = new FileInfo(FileTools.filepath(savepath));
            if (f.Exists) f.Delete(); else if (!f.Directory.Exists) f.Directory.Create();
            WebClient wc = new WebClient();
            try {
                wc.DownloadFile(url, f.FullName);
            } catch (Exception e) {
                wc.Dispose();
                return "`--er`08下载失败：" + e.Message;
            }
            wc.Dispose();
            f.Refresh();
            // Returns a status string: the -- field holds er or ok, and on failure 08 holds the
            // message. A download that raised no error but left no file also counts as er.
            if (!f.Exists) return "`--er`08没有下载到文件"; else return "`--ok`";
        }





    }

}
