/*
 * Holds process-wide static state for the updater: option strings, the server URL prefix, derived
 * folders, and the progress, status and message fields that SelfUpdater writes while it runs. The
 * folder properties compute lazily. thispath caches the startup folder. Reading path3 or SysPath
 * first calls pathwork, which derives both from thispath.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Updater
{
    public class AppState
    {
        public static string UserOptions;//本地配置文件中读取的初始参数
        public static string faid;
        public static string webaddress;
        /// <summary>
        /// 数据文件夹所在的上级目录
        /// </summary>
        private static string path3b = null;
        public static string path3 {
            get {
                if (path3b == null) pathwork();
                return path3b;
            }
        }

        private static string thispath3 = "";
        /// <summary>
        /// 本地启动执行程序的文件夹
        /// </summary>
        public static string thispath {
            get {
                if (thispath3 == "")
                    thispath3 = Application.StartupPath;
                return thispath3;
            }
        }


        /// <summary>
        /// 数据存放文件夹
        /// </summary>
        private static string pathb = null;
        public static string SysPath {
            get {
                if (pathb == null) pathwork();
                return pathb;
            }
        }
        /// <summary>
        /// Fills both backing fields in one pass, so whichever property is read first also sets up
        /// the other. For a startup folder C:\a\bin, path3b becomes C:\a\ and pathb becomes
        /// C:\a\5sys\.
        /// </summary>
        public static void pathwork() {
            DirectoryInfo path4 = new DirectoryInfo(thispath);
            path3b = path4.Parent.FullName;
            if (!path3b.EndsWith("\\")) path3b += "\\";
            pathb = path3b + "5sys\\";
        }

        public static string text;
        public static string info3 = "";
        public static int progress1 = 0;
        public static int State = 1;
        /// <summary>
        /// 主页面显示问题
        /// </summary>
        /// <param name="s"></param>
        public static void LogMessage(string s) {
            // info3 collects every message as a CRLF-terminated line, while endStr keeps only the
            // latest one.
            info3 += s + "\r\n";
            endStr = s;
        }

        public static string alertstr = "";
        public static string endStr = "";
        public static string PendingState = "";

        /// <summary>
        /// Works as a three-state cache: 7 means not yet checked, and the first read of isframework
        /// replaces it with 0 or 1.
        /// </summary>
        private static int isNetframe = 7;//0=绿色版服务器   1=标准服务器   7=未判断
        /// <summary>
        /// 是否是netframe绿色版框架
        /// </summary>
        /// <value>返回布尔式</value>
        public static bool isframework {
            get {
                // The check looks only at the last segment of the startup folder, lowercased. For
                // D:\x\5Framework it matches, so the property returns false; any other folder name
                // gives true.
                if (isNetframe == 7) {
                    string mypath = thispath;
                    int l5 = mypath.LastIndexOf("\\");
                    string ss = mypath.Substring(l5).ToLower();
                    if (ss == "\\5framework") isNetframe = 0;
                    else isNetframe = 1;
                }
                if (isNetframe == 0) return false;
                else return true;
            }
        }



        /// <summary>
        /// 记录onlineerr 错误日志
        /// 
        /// </summary>

        internal static void erlog(string p) {

        }

        /// <summary>
        /// 记录所有的日志
        /// </summary>
        /// <param name="ss"></param>
        internal static void log(string ss) {

        }





    }
}
