/*
 * Locates a project's code and keeps it current. It finds a local working copy and probes the
 * hosted Git and SVN repositories for a reachable URL. It checks out or updates code with
 * LibGit2Sharp or SharpSvn, and triggers updates on deployed hostings through SvnDeployService. It
 * also reads and rewrites version markers in web.config and the site's setting.config, and sets up
 * a local IIS site through IISService for debugging. CheckCvs and Checkout branch on the
 * repository kind that GetVersionControlType derives from the URL text.
 */
using Elvavex.Helpers;
using LibGit2Sharp;
using ProjectsLib.Models;
using Newtonsoft.Json;
using ProjectsNS.Models;
using SharpSvn;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Version = System.Version;

namespace ProjectsLib.Services
{
    public class ProjectService
    {
        /// <summary>
        /// Získá lokální složku, kde ležení daný projekt.
        /// </summary>
        /// <param name="prj"></param>
        /// <returns></returns>
        public string GetLocalDir(Project prj)
        {
            // The two roots are tried in order, and the first existing folder named after the
            // project wins; null means neither root has it.
            foreach (var dir in new[] { @"c:\Elvavex\Projects\", @"c:\Elvavex\Storm\" })
            {
                var pathDir = System.IO.Path.Combine(dir, prj.Name);
                if (System.IO.Directory.Exists(pathDir))
                    return pathDir;
            }
            return null;
        }

        /// <summary>
        /// Zjistí, zda na daném místě existuje implementace projektu.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="hosting"></param>
        /// <returns>nejnalepší url s aktuální verzí projektu.</returns>
        public string CheckCvs(Project project, Hosting? hosting)
        {
            // The stored URL is tried first, but only if it lies on one of the three known
            // repository roots and answers. Any other URL falls through to the guesses below.
            var projectVcType = GetVersionControlType(project.VersionControlUrl);
            switch (projectVcType)
            {
                case VersionControlType.SvnStorm:
                case VersionControlType.SvnElvavex:
                    if (this.checkSvn(project.VersionControlUrl)) return project.VersionControlUrl;
                    break;
                case VersionControlType.GitElvavex:
                    if (checkGit(project.VersionControlUrl)) return project.VersionControlUrl;
                    break;
            }

            // The guessed URLs use a name computed by a helper on the hosting's domain name, with
            // the project name as its other argument. Without a hosting the name is null, so each
            // guess is just a root path, with "/trunk" on the second.
            var repositoryName = hosting != null ? hosting.DomainName.IsNullOrEmpty(project.Name, true) : null;
            var tryUrlGitElvavex = "https://git.elvavex.example/elrotec-projects/" + repositoryName;
            var tryUrlElvavex = "https://svn.elvavex.example/svn/ElvavexProjects/" + repositoryName + "/trunk";
            var tryUrlStorm = "https://svn.elvavex.example/svn/StormCMS/" + repositoryName;
            // The guesses are probed in order: Git, then the SVN projects root with /trunk, then
            // the other SVN root. The first that answers is returned, or null if none does.
            return checkGit(tryUrlGitElvavex) ? tryUrlGitElvavex :
                checkSvn(tryUrlElvavex) ? tryUrlElvavex :
                checkSvn(tryUrlStorm) ? tryUrlStorm :
                null;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test on host and path prefix, with Git checked
        /// first. Null, empty or any other URL gives None.
        /// </summary>
        public static VersionControlType GetVersionControlType(string url)
        {
            if (string.IsNullOrEmpty(url))
                return VersionControlType.None;
            else if (url.ToLower().Contains(@"git.elvavex.example/elrotec-projects"))
                return VersionControlType.GitElvavex;
            else if (url.ToLower().Contains(@"svn.elvavex.example/svn/elvavexprojects"))
                return VersionControlType.SvnElvavex;
            else if (url.ToLower().Contains(@"svn.elvavex.example/svn/stormcms"))
                return VersionControlType.SvnStorm;

            return VersionControlType.None;
        }

        /// <summary>
        /// This is the credential callback for LibGit2Sharp. It ignores the URL and the requested
        /// credential types and returns the same fixed user name and password each time.
        /// </summary>
        private Credentials gitCredentialHandler(string _url, string _user, SupportedCredentialTypes _cred)
        {
            return new UsernamePasswordCredentials()
            {
                Username = "projects",
                Password = "<git-password>",
            };
        }

        private bool checkGit(string url)
        {
            try
            {
                // Listing remote references needs no clone. A repository with at least one
                // reference counts as present, and any exception, such as an authentication or
                // network failure, counts as absent.
                var result = Repository.ListRemoteReferences(url, gitCredentialHandler);
                return result != null && result.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool checkSvn(string url)
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", "<basic-auth-credentials>");

                    var response = client.GetAsync(url).Result;
                    // Each probe uses a new HttpClient with a fixed Basic header and blocks on the
                    // result. Only status 200 or 301 counts as found; other statuses and
                    // exceptions give false.
                    return response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.Moved;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checkout projektu na daný adresář
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="localDir"></param>
        public void Checkout(Project prj, string localDir)
        {

            // Projects whose URL is not on a known root are skipped silently, so nothing is
            // checked out for them.
            var projectVcType = GetVersionControlType(prj.VersionControlUrl);
            switch (projectVcType)
            {
                case VersionControlType.SvnStorm:
                case VersionControlType.SvnElvavex:
                    this.SvnCheckout(prj.VersionControlUrl, localDir);
                    break;
                case VersionControlType.GitElvavex:
                    this.GitCheckout(prj.VersionControlUrl, localDir);
                    break;
            }
        }

        /// <summary>
        /// Git checkout na specifikovanou cestu
        /// </summary>
        /// <param name="versionControlUrl"></param>
        /// <param name="localDir"></param>
        private void GitCheckout(string versionControlUrl, string localDir)
        {
            // libgit2 refuses to clone into a non-empty directory. Unlike SvnCheckout, this method
            // has no update path for an existing folder.
            CloneOptions o = new CloneOptions();
            o.FetchOptions.CredentialsProvider = this.gitCredentialHandler;
            Repository.Clone(versionControlUrl, localDir, o);
        }

        /// <summary>
        /// SVN checkout na specifikovanou cestu
        /// </summary>
        /// <param name="svnUrl"></param>
        /// <param name="localDir"></param>
        /// <param name="trunkOrBranch">Název root branch \ tak je defaultně trunk</param>
        public void SvnCheckout(string svnUrl, string localDir, string? trunkOrBranch = null)
        {
            using (SvnClient client = new SvnClient())
            {
                Uri uri = new Uri(svnUrl);
                // With no branch given, the repository root is listed, and "trunk" is chosen only
                // if an entry with that name exists. Otherwise the URL is used as given.
                if (string.IsNullOrEmpty(trunkOrBranch))
                {
                    Collection<SvnListEventArgs> args;
                    if (client.GetList(uri, out args) && args.Any(it => it.Name == "trunk"))
                        trunkOrBranch = "trunk";
                }

                // A missing directory gets a fresh checkout. An existing one is only updated as a
                // working copy, so the branch chosen above has no effect then.
                if (!System.IO.Directory.Exists(localDir))
                {
                    System.IO.Directory.CreateDirectory(localDir);
                    // The branch is appended only when the URL does not already contain its name,
                    // compared case-insensitively. For example, a URL ending in "/trunk" is kept
                    // unchanged.
                    if (!string.IsNullOrEmpty(trunkOrBranch) && !svnUrl.ToLower().Contains(trunkOrBranch.ToLower()))
                        uri = new Uri(System.IO.Path.Combine(svnUrl, trunkOrBranch));

                    client.CheckOut(uri, localDir);
                }
                else
                {
                    client.Update(localDir);
                }
            }
        }

        /// <summary>
        /// Asks the deploy service on the hosting's domain to update its working copy, trying HTTP
        /// first and then HTTPS. The first revision above zero is returned.
        /// </summary>
        public async Task<long> SvnHostingUpdate(Project project, Hosting hosting)
        {
            string url = "http://" + hosting?.DomainName;
            long rev = this.svnUpdateHosting(url);
            if (rev > 0)
                return rev;

            url = "https://" + hosting.DomainName;
            rev = this.svnUpdateHosting(url);
            if (rev > 0)
                return rev;

            // Reached when both schemes either fail the info request or report a revision of zero
            // or less.
            throw new Exception("Hosting {0} is not under svn.".FormatWith(hosting.DomainName));
        }

        /// <summary>
        /// Returns -1 when the info call fails so the caller can try the other scheme. A reachable
        /// service that reports no working copy throws instead.
        /// </summary>
        private long svnUpdateHosting(string url)
        {
            var service = new SvnDeployService(url);
            SvnObjectResult serviceInfo;
            try
            {
                serviceInfo = service.GetServiceInfo();
            }
            catch (Exception)
            {
                return -1;
            }
            if (!serviceInfo.SvnWorkingCopy)
                throw new Exception("Hosting {0} is not under svn.".FormatWith(url));
            // Update sends the auth token, logging in first if needed. The revision stays -1 when
            // the reply does not set it.
            var update = service.Update();
            return update.Revision;
        }

        /// <summary>
        /// Looks for web.config in a "web" subfolder first, if that folder exists. The marker
        /// comment names a site and a version: "&lt;!-- version shop 2.3 --&gt;" yields site "shop"
        /// and version 2.3.
        /// </summary>
        public VersionInfo GetCssVersion(Project project, string localDir)
        {
            string rootDir = localDir;
            if (System.IO.Directory.Exists(System.IO.Path.Combine(rootDir, "web")))
                rootDir = System.IO.Path.Combine(rootDir, "web");

            if (System.IO.File.Exists(System.IO.Path.Combine(rootDir, "web.config")))
            {
                string webConfigPath = System.IO.Path.Combine(rootDir, "web.config");
                var regex = new Regex(@"<!-- version (?<site>[^ ]+) (?<version>[\d|\.]+) -->");
                var match = System.IO.File.ReadAllLines(webConfigPath).Select(it => regex.Match(it)).Where(it => it.Success);
                // Exactly one marker line is allowed: several throw, and none returns null, the
                // same as a missing web.config.
                if (match.Count() > 1)
                    throw new Exception("Projekt " + project.Name + " má více CSS verzí.");
                if (match.Count() == 0)
                    return null;

                var matchResult = match.First();
                var webconfigVersion = new Version(matchResult.Groups["version"].Value);
                var info = new VersionInfo() { WebconfigVersion = webconfigVersion, WebConfigPath = webConfigPath };

                string cmsDataDir = System.IO.Path.Combine(rootDir, "Cms_Data", "Sites");
                // The site's setting.config under Cms_Data\Sites\<site> supplies SiteVersion. If
                // that file or its Version element is missing, Unknown is set and only the
                // web.config version is known.
                if (System.IO.File.Exists(System.IO.Path.Combine(cmsDataDir, matchResult.Groups["site"].Value, "setting.config")))
                {
                    info.SitePath = System.IO.Path.Combine(cmsDataDir, matchResult.Groups["site"].Value, "setting.config");
                    info.SiteName = matchResult.Groups["site"].Value;
                    regex = new Regex(@"<Version>(?<version>[\d|\.]+)</Version>");
                    match = System.IO.File.ReadAllLines(info.SitePath).Select(it => regex.Match(it)).Where(it => it.Success);
                    if (match.Any())
                        info.SiteVersion = new Version(match.First().Groups["version"].Value);
                    else
                        info.Unknown = true;
                }
                else
                    info.Unknown = true;

                return info;
            }
            else
                return null; // unknown project.
        }

        public void SetVersion(VersionInfo currentVersion, Version newVersion)
        {
            // Unknown infos are skipped entirely, so a project whose site settings were not found
            // keeps its web.config marker unchanged too.
            if (currentVersion == null || currentVersion.Unknown)
                return;
            if (System.IO.File.Exists(currentVersion.SitePath))
            {
                var all = System.IO.File.ReadAllLines(currentVersion.SitePath);
                var regex = new Regex(@"<Version>(?<version>[\d|\.]+)</Version>");
                // Only the first two version parts are written; for example, 2.3.1 becomes "2.3".
                var replace = string.Format(@"<Version>{0}</Version>", newVersion.ToString(2));
                // All lines are read before the file is reopened for overwrite. Each line is
                // written back with WriteLine, so line endings become the writer's default.
                using (var sw = new System.IO.StreamWriter(currentVersion.SitePath, false))
                {
                    foreach (string line in all)
                    {
                        if (regex.IsMatch(line))
                            sw.WriteLine(regex.Replace(line, replace));
                        else
                            sw.WriteLine(line);
                    }
                    sw.Flush();
                    sw.Close();
                }
            }
            if (System.IO.File.Exists(currentVersion.WebConfigPath))
            {
                var all = System.IO.File.ReadAllLines(currentVersion.WebConfigPath);
                // The web.config pattern includes the stored site name, so only that site's marker
                // is replaced.
                var regex = new Regex(string.Format(@"<!-- version {0} (?<version>[\d|\.]+) -->", currentVersion.SiteName));
                var replace = string.Format(@"<!-- version {0} {1} -->", currentVersion.SiteName, newVersion.ToString(2));
                using (var sw = new System.IO.StreamWriter(currentVersion.WebConfigPath, false))
                {
                    foreach (string line in all)
                    {
                        if (regex.IsMatch(line))
                            sw.WriteLine(regex.Replace(line, replace));
                        else
                            sw.WriteLine(line);
                    }
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Spustí debugování projektu na localhostu.
        /// </summary>
        /// <param name="project"></param>
        /// <returns>název nově vytvořeného webu.</returns>
        public async Task<string> DebugOnLocal(Project project)
        {
            // 1. najít projekt na lokále.
            string path = this.GetLocalDir(project);
            // GetLocalDir returns null when neither root holds the project folder, and that case
            // ends here with an exception.
            if (string.IsNullOrEmpty(path))
                throw new Exception("Projekt " + project.Name + " nemá lokální cestu.");

            string siteName;
            // The local site name depends on the project's stored VersionControlType property, not
            // its URL. SvnElvavex and unknown kinds share the default name.
            switch (project.VersionControlType)
            {
                case VersionControlType.SvnStorm:
                    siteName = "dev.local";
                    break;
                case VersionControlType.GitElvavex:
                    siteName = "core.local";
                    break;
                default:
                    siteName = "kb.local";
                    break;
            }

            if (System.IO.Directory.Exists(System.IO.Path.Combine(path, "web")))
                path = System.IO.Path.Combine(path, "web");

            IISService iis = new IISService();
            // The site is created if missing and its applications are repointed to this folder, so
            // debugging another project of the same kind reuses the same site name.
            iis.CreateSiteLocal(path, siteName);
            return siteName;
        }
    }
}
