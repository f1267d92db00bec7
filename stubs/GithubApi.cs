// Stand-in for GitHub's releases API, used by the tests: GitHub can't be reached here.
// An HttpListener on 127.0.0.1 at a free port. GET /repos/{owner}/{repo}/releases answers with the
// releases found in a folder (a sub-folder a release, named as the release; each file in it an asset),
// and GET /download/{release}/{file} serves an asset's file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BraveTor.Stubs
{
    public class GithubApi : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _folder;

        public string Url { get; }

        public GithubApi(string folder)
        {
            _folder = folder;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                byte[] body = null;
                if (path.Length == 4 && path[0] == "repos" && path[3] == "releases")
                {
                    if (string.IsNullOrEmpty(context.Request.UserAgent))
                        context.Response.StatusCode = 403;
                    else
                        body = Encoding.UTF8.GetBytes(Releases());
                }
                else if (path.Length == 3 && path[0] == "download" && File.Exists(Path.Combine(_folder, path[1], path[2])))
                {
                    body = File.ReadAllBytes(Path.Combine(_folder, path[1], path[2]));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                if (body != null)
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        string Releases()
        {
            // This stub returns every release in one response, sorted by folder path. GitHub pages
            // this list, 30 releases per page by default.
            return "[" + string.Join(",", Directory.GetDirectories(_folder).OrderBy(release => release).Select(release =>
            {
                string name = Path.GetFileName(release);
                string assets = string.Join(",", Directory.GetFiles(release).Select(file =>
                    $"{{\"name\":\"{Path.GetFileName(file)}\",\"size\":{new FileInfo(file).Length}," +
                    $"\"browser_download_url\":\"{Url}download/{Uri.EscapeDataString(name)}/{Uri.EscapeDataString(Path.GetFileName(file))}\"}}"));
                // Here name always equals tag_name. On GitHub a release's name is its title, which
                // can differ from its tag, and the objects carry many more fields.
                return $"{{\"tag_name\":\"{name}\",\"name\":\"{name}\",\"assets\":[{assets}]}}";
            })) + "]";
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
