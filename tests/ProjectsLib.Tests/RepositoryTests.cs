using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ProjectsLib.Services;
using ProjectsNS.Models;
using SvnDeployServer;
using Xunit;

namespace ProjectsLib.Tests
{
    public class RepositoryTests : HostTest
    {
        private ProjectService Projects => this.Provider.GetRequiredService<ProjectService>();

        /// <summary>
        /// Reads standard error asynchronously while standard output is read to the end. Then
        /// neither pipe can fill and block the child while the other is being read. A non-zero exit
        /// fails the test with the command and svn's or git's error text.
        /// </summary>
        private static void run(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " " + string.Join(" ", args) + ": " + error.Result);
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port. The listener is stopped at once
        /// and the number is handed to the next server.
        /// </summary>
        private static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A bare git repository with one commit, under a path that names the studio's git server.
        /// </summary>
        private string gitRepository()
        {
            // The folder path contains the git server's host name and group, so the service treats
            // the repository as one of the studio's.
            var url = Path.GetFullPath("repos/git.elvavex.example/elrotec-projects/acme");
            run("git", "init", "-q", "--bare", url);
            run("git", "clone", "-q", url, "git-work");
            File.WriteAllText("git-work/index.html", "acme");
            run("git", "-C", "git-work", "add", ".");
            // The identity is passed with -c for this one commit, so the test needs no global git
            // configuration.
            run("git", "-C", "git-work", "-c", "user.name=test", "-c", "user.email=test@localhost", "commit", "-q", "-m", "init");
            run("git", "-C", "git-work", "push", "-q", "origin", "HEAD");
            return url;
        }

        /// <summary>
        /// An svn repository with a trunk holding a.txt, and a working copy of that trunk.
        /// </summary>
        private string svnRepository()
        {
            var path = Path.GetFullPath("repos/svn.elvavex.example/svn/ElvavexProjects/site");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            run("svnadmin", "create", path);
            var url = new Uri(path).AbsoluteUri;
            // Revision 1 creates trunk and the commit below is revision 2. The hosting test's
            // extra commit makes 3.
            run("svn", "mkdir", "-q", "-m", "trunk", url + "/trunk");
            run("svn", "checkout", "-q", url + "/trunk", "svn-work");
            File.WriteAllText("svn-work/a.txt", "a");
            run("svn", "add", "-q", "svn-work/a.txt");
            run("svn", "commit", "-q", "-m", "a", "svn-work");
            return url;
        }

        [Fact]
        public async Task CheckCvsGivesTheStoredUrlOnlyWhenItAnswers()
        {
            var git = this.gitRepository();
            // A reachable repository gives back the stored URL itself, and one that does not
            // answer gives null.
            Assert.Equal(git, this.Projects.CheckCvs(new Project() { Name = "acme", VersionControlUrl = git }, null));
            Assert.Null(this.Projects.CheckCvs(new Project() { Name = "acme", VersionControlUrl = git + "-gone" }, null));

            var port = freePort();
            // A free port is combined with the svn trunk path, and an HttpListener on exactly that
            // prefix stands in for the svn server.
            var svn = $"http://127.0.0.1:{port}/svn.elvavex.example/svn/ElvavexProjects/site/trunk/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(svn);
            listener.Start();
            var answer = Task.Run(async () =>
            {
                // Answers the single request the service sends with 200 and no body.
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = 200;
                context.Response.Close();
            });
            Assert.Equal(svn, this.Projects.CheckCvs(new Project() { Name = "site", VersionControlUrl = svn }, null));
            // Awaiting the answer task shows the service really sent the request.
            await answer;
        }

        [Fact]
        public void CheckoutClonesGitAndChecksOutTheSvnTrunk()
        {
            this.Projects.Checkout(new Project() { Name = "acme", VersionControlUrl = this.gitRepository() }, "acme");
            Assert.Equal("acme", File.ReadAllText("acme/index.html"));

            // The URL is the repository root, yet a.txt lies in trunk. So site/a.txt existing
            // shows the trunk was checked out into the folder, not the whole repository.
            this.Projects.Checkout(new Project() { Name = "site", VersionControlUrl = this.svnRepository() }, "site");
            Assert.True(File.Exists("site/a.txt"));
        }

        [Fact]
        public async Task HostingUpdateGivesTheRevisionThroughTheDeployService()
        {
            var trunk = this.svnRepository() + "/trunk";
            // The hosting working copy is checked out at revision 2. The server is started on it
            // before b.txt is committed as revision 3 from the other working copy.
            run("svn", "checkout", "-q", trunk, "hosting");
            var port = freePort();
            using var server = new DeployServer(port, "hosting", trunk);
            File.WriteAllText("svn-work/b.txt", "b");
            run("svn", "add", "-q", "svn-work/b.txt");
            run("svn", "commit", "-q", "-m", "b", "svn-work");

            var hosting = new Hosting() { DomainName = $"127.0.0.1:{port}" };
            // The update through the deploy service brings the hosting copy from revision 2 to 3
            // and returns 3. b.txt then appears in it.
            Assert.Equal(3, await this.Projects.SvnHostingUpdate(null, hosting));
            Assert.True(File.Exists("hosting/b.txt"));

            // A new free port has no server behind it, so the call fails with an Exception whose
            // message says the hosting is not under svn.
            hosting.DomainName = $"127.0.0.1:{freePort()}";
            var error = await Assert.ThrowsAsync<Exception>(() => this.Projects.SvnHostingUpdate(null, hosting));
            Assert.Contains("is not under svn", error.Message);
        }
    }
}
