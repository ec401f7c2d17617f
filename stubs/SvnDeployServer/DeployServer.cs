// Stand-in for the deploy service on a hosting (its server side is not part of this module): it
// serves http://127.0.0.1:<port>/Service.svn/ for one svn working-copy folder and answers JSON in
// the shape of SvnResult, running the machine's "svn" command.
// Start: dotnet run --project stubs/SvnDeployServer -- <port> <folder> [svnUrl]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Elvavex.Helpers;
using SharpSvn;

namespace SvnDeployServer
{
    public class DeployServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string rootPath;
        private readonly string svnUrl;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private DateTime lastDate;

        public static void Main(string[] args)
        {
            using var server = new DeployServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine($"Serving {args[1]} at http://127.0.0.1:{args[0]}/Service.svn/");
            Thread.Sleep(Timeout.Infinite);
        }

        public DeployServer(int port, string rootPath, string svnUrl = null)
        {
            this.rootPath = System.IO.Path.GetFullPath(rootPath);
            this.svnUrl = svnUrl;
            this.listener.Prefixes.Add($"http://127.0.0.1:{port}/Service.svn/");
            this.listener.Start();
            Task.Run(this.serve);
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private async Task serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                object answer;
                try
                {
                    answer = this.answer(context.Request);
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.Response.StatusCode = 403;
                    answer = new { Error = ex.Message };
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    answer = new { Error = ex.Message };
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                using (var output = context.Response.OutputStream)
                    JsonSerializer.Serialize(output, answer);
            }
        }

        private object answer(HttpListenerRequest request)
        {
            var query = request.Url.Query.TrimStart('?');
            switch (query.Split('&')[0])
            {
                case "info":
                    return this.info(null);
                case "status":
                    return XDocument.Parse(SvnClient.Run("status", "--xml", this.rootPath)).Descendants("entry")
                        .Select(it => new { Path = (string)it.Attribute("path"), LocalContentStatus = (string)it.Element("wc-status").Attribute("item") })
                        .ToList();
                case "login":
                    var expected = SecurityHelper.Encrypt($"CLIENT_SvnDeployService_{this.lastDate.Ticks}", o => o.UseGlobalLibKeys());
                    if (HttpUtility.ParseQueryString(query)["loginHash"] != expected)
                        throw new UnauthorizedAccessException("Wrong login hash.");
                    var token = Guid.NewGuid().ToString();
                    lock (this.tokens)
                        this.tokens.Add(token);
                    return this.info(token);
                case "update":
                    this.authorize(request);
                    var lines = SvnClient.Run("update", this.rootPath).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var conflicts = lines.Where(it => it.StartsWith("C ")).Select(it => new SvnConflictData() { Path = it.Substring(1).Trim() }).ToList();
                    return this.info(new { Conflicts = conflicts, Notify = lines });
                case "checkout":
                    this.authorize(request);
                    SvnClient.Run("checkout", this.svnUrl, this.rootPath);
                    return this.info(null);
            }
            throw new ArgumentException("Unknown request " + query);
        }

        private void authorize(HttpListenerRequest request)
        {
            lock (this.tokens)
            {
                if (!this.tokens.Contains(request.Headers["x-auth-token"] ?? ""))
                    throw new UnauthorizedAccessException("Not logged in.");
            }
        }

        private object info(object data)
        {
            this.lastDate = DateTime.Now;
            var url = this.svnUrl;
            long revision = -1;
            var workingCopy = true;
            try
            {
                url = SvnClient.Run("info", "--show-item", "url", this.rootPath).Trim();
                revision = long.Parse(SvnClient.Run("info", "--show-item", "revision", this.rootPath));
            }
            catch (Exception)
            {
                workingCopy = false;
            }
            return new { SvnWorkingCopy = workingCopy, SvnUrl = url, Revision = revision, RootPath = this.rootPath, Date = this.lastDate, Data = data };
        }
    }
}
