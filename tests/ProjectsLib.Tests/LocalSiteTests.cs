/*
 * Checks the project service's local IIS site handling and its CSS version reading and writing.
 * The tests drive ProjectService or IISService, then open a new ServerManager, or read the config
 * files back, to check the committed result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using ProjectsLib.Services;
using ProjectsNS.Models;
using Xunit;

namespace ProjectsLib.Tests
{
    public class LocalSiteTests : HostTest
    {
        private ProjectService Projects => this.Provider.GetRequiredService<ProjectService>();

        [Fact]
        public async Task DebugOnLocalPointsTheTypesSiteAtTheProjectsWebFolder()
        {
            // GetLocalDir's folder names are literal relative folders here.
            var web = Directory.CreateDirectory(Path.Combine(@"c:\Elvavex\Projects\", "acme", "web")).FullName;
            var project = new Project() { Name = "acme", VersionControlUrl = "/repos/git.elvavex.example/elrotec-projects/acme" };

            // The site name returned is "core.local" whatever the project is called. It gets a
            // binding for the name and for its www form, both on port 80.
            Assert.Equal("core.local", await this.Projects.DebugOnLocal(project));
            var site = new ServerManager().Sites["core.local"];
            Assert.Equal(new[] { "*:80:core.local", "*:80:www.core.local" }, site.Bindings.Select(it => it.BindingInformation));
            Assert.Equal(web, Path.GetFullPath(site.Applications[0].VirtualDirectories["/"].PhysicalPath));
            // Each check creates a new ServerManager so it reads the committed configuration, not
            // the instance the service changed.
            Assert.NotNull(new ServerManager().ApplicationPools[site.Applications[0].ApplicationPoolName]);

            // A project found under the Storm folder, with no web subfolder, re-points the same
            // core.local site. So DebugOnLocal looks in both folders, and the second call replaces
            // the first one's path.
            var other = Directory.CreateDirectory(Path.Combine(@"c:\Elvavex\Storm\", "shop")).FullName;
            project.Name = "shop";
            await this.Projects.DebugOnLocal(project);
            Assert.Equal(other, Path.GetFullPath(new ServerManager().Sites["core.local"].Applications[0].VirtualDirectories["/"].PhysicalPath));

            // ThrowsAsync<Exception> passes only for that exact type. A project with no folder in
            // either place must fail with a plain Exception.
            await Assert.ThrowsAsync<Exception>(() => this.Projects.DebugOnLocal(new Project() { Name = "missing" }));
        }

        [Fact]
        public void CreateSiteUsesAnExistingDomainPool()
        {
            var manager = new ServerManager();
            // A pool named after the domain with a "_pool" suffix is created first. CreateSite is
            // expected to reuse it rather than make another.
            manager.ApplicationPools.Add("shop.example_pool");
            manager.CommitChanges();

            new IISService().CreateSite("shop.example", "/srv/shop");

            Assert.Equal("shop.example_pool", new ServerManager().Sites["shop.example"].Applications[0].ApplicationPoolName);
        }

        [Fact]
        public void CssVersionIsReadAndSetInBothFiles()
        {
            var project = new Project() { Name = "acme" };
            Directory.CreateDirectory("acme/web/Cms_Data/Sites/acme");
            File.WriteAllText("acme/web/web.config", "<configuration>\n  <!-- version acme 1.4 -->\n</configuration>\n");
            File.WriteAllText("acme/web/Cms_Data/Sites/acme/setting.config", "<Site>\n  <Version>1.3</Version>\n</Site>\n");

            var info = this.Projects.GetCssVersion(project, "acme");
            // The web.config version comes from the comment "version <site> X.Y", and the site
            // version comes from setting.config's Version element. Here they are 1.4 and 1.3, and
            // Unknown is false.
            Assert.Equal(("acme", new Version(1, 4), new Version(1, 3), false), (info.SiteName, info.WebconfigVersion, info.SiteVersion, info.Unknown));

            // Only major.minor is written. Version 2.1.7 becomes "2.1" in both files.
            this.Projects.SetVersion(info, new Version(2, 1, 7));
            Assert.Contains("<!-- version acme 2.1 -->", File.ReadAllText("acme/web/web.config"));
            Assert.Contains("<Version>2.1</Version>", File.ReadAllText("acme/web/Cms_Data/Sites/acme/setting.config"));

            // A second version comment for another site in web.config makes reading throw.
            File.AppendAllText("acme/web/web.config", "<!-- version other 1.0 -->\n");
            Assert.Throws<Exception>(() => this.Projects.GetCssVersion(project, "acme"));

            Directory.CreateDirectory("empty");
            // For a site name whose version is not in the files, the result is null rather than an
            // exception.
            Assert.Null(this.Projects.GetCssVersion(project, "empty"));
        }
    }
}
