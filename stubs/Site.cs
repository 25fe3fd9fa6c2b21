// Stand-in for the game site, which can't be had here. Serves the update list (md5sum's format,
// computed at each request), the update files from a folder, and the login checked against an
// accounts file of "id=senha" lines. Run: mono Site.exe <port> <update folder> <accounts file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

class Site
{
    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args[2]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder, string accounts)
    {
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        string root = Path.GetFullPath(folder);
        new Thread(delegate()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch { return; }
                try { Answer(ctx, root, accounts); } catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return http;
    }

    static void Answer(HttpListenerContext ctx, string root, string accounts)
    {
        string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
        byte[] body;
        if (path == "/update.md5")
        {
            var list = new StringBuilder();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                using (var md5 = MD5.Create())
                    list.Append(BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant() + "  " + f.Substring(root.Length + 1).Replace('\\', '/') + "\n");
            body = Encoding.UTF8.GetBytes(list.ToString());
        }
        else if (path.StartsWith("/update/") && File.Exists(Path.Combine(root, path.Substring(8))))
        {
            body = File.ReadAllBytes(Path.Combine(root, path.Substring(8)));
        }
        else if (path == "/login" && ctx.Request.HttpMethod == "POST")
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            var pass = File.ReadAllLines(accounts).Where(l => l.StartsWith(form["id"] + "=")).Select(l => l.Substring(l.IndexOf('=') + 1)).FirstOrDefault();
            string error = pass == null ? "ID não encontrado." : pass != form["senha"] ? "Senha incorreta." : null;
            body = Encoding.UTF8.GetBytes(error == null ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"" + error + "\"}");
        }
        else
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }
}
