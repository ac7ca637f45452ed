// 更新服务器的替身（stand-in）：真正的更新服务器无法获得。
// 每个回答都由一个发布文件夹算出：哈希用 FileHasher，程序包是 FileTools.dpFile 所读的格式，字段用 data.Gt3 读取。
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Updater;

namespace UpdateServer {
    /// <summary>
    /// 更新服务器替身：b.aspx、b.b.aspx、5file/update/
    /// </summary>
    public class Server {
        HttpListener listener = new HttpListener();
        string folder, version, mode, keep;

        /// <summary>
        /// mono UpdateServer.exe PORT FOLDER VERSION zip|list
        /// </summary>
        static void Main(string[] args) {
            Start(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("update server stand-in: http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, string folder, string version, string mode) {
            Server s = new Server();
            s.folder = Path.GetFullPath(folder).TrimEnd('/');
            s.version = version;
            s.mode = mode;
            s.keep = Path.Combine(Path.GetTempPath(), "UpdateServer" + port);
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s.listener.Start();
            new Thread(s.loop) { IsBackground = true }.Start();
            return s;
        }

        public void Stop() {
            listener.Close();
        }

        void loop() {
            while (true) {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                byte[] b = answer(c.Request.Url.AbsolutePath, c.Request.QueryString["g"]);
                if (b == null) c.Response.StatusCode = 404;
                else c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        byte[] answer(string path, string g) {
            string new3 = Path.Combine(folder, "5sys/new3.exe");
            if (path.EndsWith("/b.b.aspx")) return File.Exists(new3) ? File.ReadAllBytes(new3) : null;
            int i = path.IndexOf("/5file/update/");
            if (i != -1) {
                string f = keep + path.Substring(i + 13);
                return File.Exists(f) ? File.ReadAllBytes(f) : null;
            }
            if (!path.EndsWith("/b.aspx")) return null;
            //发布文件夹中的文件，序号即id
            string[] all = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Array.Sort(all, StringComparer.Ordinal);
            List<string> names = new List<string>(), files = new List<string>();
            string fa = data.Gt3(g, "fa"), s;
            if (data.Gt3(g, "22") == "updatelist") {
                string[] mu = g.Split('^');
                string ids = "";
                for (int c = 1; c < mu.Length; c++) {
                    string id = data.Gt3(mu[c], "01");
                    id = id.Substring(0, id.Length - 3);//去掉.fn
                    ids += "|" + id;
                    files.Add(all[int.Parse(id)]);
                    names.Add(data.Gt3(mu[c], "fn").Substring(1));
                }
                string zi = FileHasher.strhash(ids);
                s = "`ok1`zi" + zi + "`hs" + pack(fa, zi, names, files) + "`vr" + version;
            } else if (File.Exists(new3) && FileHasher.filehash(new3) != data.Gt3(g, "hs")) {
                s = "`ok1`tynew`vr" + version + "`hs" + FileHasher.filehash(new3);
            } else if (data.Gt3(g, "vr") == version) {
                s = "`ok1`tyisnew`vr" + version;
            } else if (mode == "zip") {
                foreach (string f in all) names.Add(name(f));
                s = "`ok1`tyzip`vr" + version + "`zi" + version + "`hs" + pack(fa, version, names, new List<string>(all))
                    + "`08版本" + version + "，共" + all.Length + "个文件";
            } else {
                s = "`ok1`tylist`vr" + version;
                for (int c = 0; c < all.Length; c++) {
                    string n = name(all[c]);
                    int l = n.LastIndexOf('\\');
                    s += "^`@i" + (n == "5sys\\new3.exe" ? "upupnew2" : c.ToString()) + "`01" + n.Substring(l + 1)
                        + "`dr" + (l == -1 ? "@" : n.Substring(0, l)) + "`hs" + FileHasher.filehash(all[c]);
                }
            }
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// 相对于发布文件夹的文件名，目录之间用\
        /// </summary>
        string name(string f) {
            return f.Substring(folder.Length + 1).Replace('/', '\\');
        }

        /// <summary>
        /// 打包并保存在 {fa}zip/{zi}.zip，返回程序包的哈希值
        /// </summary>
        string pack(string fa, string zi, List<string> names, List<string> files) {
            string fn = Path.Combine(keep, fa + "zip/" + zi + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(fn));
            using (GZipStream z = new GZipStream(File.Create(fn), CompressionMode.Compress)) {
                write(z, Encoding.UTF8.GetBytes(string.Join("|", names)));
                foreach (string f in files) write(z, File.ReadAllBytes(f));
            }
            return FileHasher.filehash(fn);
        }

        static void write(Stream z, byte[] b) {
            byte[] l = FileTools.intToByte(b.Length);
            z.WriteByte((byte)l.Length);
            z.Write(l, 0, l.Length);
            z.Write(b, 0, b.Length);
        }
    }
}
