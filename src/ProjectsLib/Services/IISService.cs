/*
 * Creates or reuses an IIS site through Microsoft.Web.Administration's ServerManager. CreateSite
 * adds a site with port-80 bindings for the domain and its www form, assigns an application pool,
 * commits, and then restarts the site. CreateSiteLocal calls CreateSite when the site is absent.
 * It then points the root virtual directory of every application at a local path.
 */
using Microsoft.Web.Administration;

namespace ProjectsLib.Services
{
    public class IISService
    {
        public IISService()
        {
        }

        public void CreateSite(string domain, string projectPath, string appPoolName = "", string netVersion = "")
        {
            var serverManager = new ServerManager();
            Site staticSite = null;

            // A failing lookup is treated like a missing site, so the code below creates the site.
            try
            {
                staticSite = serverManager.Sites[domain];
            }
            catch
            {
            }

            // An existing site is not modified; only the commit and restart below apply to it.
            if (staticSite == null)
            {
                staticSite = serverManager.Sites.Add(domain, projectPath, 80);
                staticSite.ServerAutoStart = true;
                staticSite.Bindings.Clear();
                staticSite.Bindings.Add("*:80:" + domain, "http");
                staticSite.Bindings.Add("*:80:www." + domain, "http");
                if (!string.IsNullOrEmpty(appPoolName))
                {
                    staticSite.Applications[0].ApplicationPoolName = appPoolName;
                }
                else
                {
                    var appPoolRealName = domain + "_pool";
                    var pool = serverManager.ApplicationPools[appPoolRealName];

                    // The pool named domain + "_pool" is assigned whether it is made here or
                    // already exists.
                    if (pool == null)
                    {
                        pool = serverManager.ApplicationPools.Add(appPoolRealName);
                        if (!string.IsNullOrEmpty(netVersion))
                            pool.ManagedRuntimeVersion = netVersion;
                    }
                    staticSite.Applications[0].ApplicationPoolName = appPoolRealName;
                }
            }
            serverManager.CommitChanges();

            // The site is read again from a fresh ServerManager after the commit and then
            // restarted. Any error here, such as the site failing to start, is swallowed.
            try
            {
                serverManager = new ServerManager();
                staticSite = serverManager.Sites[domain];
                staticSite.Stop();
                staticSite.Start();
            }
            catch
            {
            }
        }

        public void CreateSiteLocal(string path, string domain)
        {
            var serverManager = new ServerManager();
            Site staticSite = serverManager.Sites[domain];
            if (staticSite == null)
            {
                // CreateSite makes and assigns the domain's own pool and commits through its own
                // ServerManager, so the site is read again from a new one before its paths are changed.
                CreateSite(domain, path);
                serverManager = new ServerManager();
                staticSite = serverManager.Sites[domain];
            }
            // Every application of the site gets its root virtual directory's physical path set,
            // whether the site was just created or already existed.
            foreach (var app in staticSite.Applications)
                app.VirtualDirectories["/"].PhysicalPath = path;

            serverManager.CommitChanges();
        }
    }
}
