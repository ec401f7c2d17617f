// Stand-in for Microsoft.Web.Administration (IIS, which does not run here): the server's sites and
// application pools are kept in "applicationHost.json" in the current directory, which each new
// ServerManager reads and CommitChanges writes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private const string ConfigPath = "applicationHost.json";

        public SiteCollection Sites { get; set; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; set; } = new ApplicationPoolCollection();

        public ServerManager()
        {
            // The sites and pools come from a JSON file instead of IIS's applicationHost.config; a
            // missing file leaves both collections empty.
            if (File.Exists(ConfigPath))
            {
                var saved = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(ConfigPath));
                this.Sites = saved.Sites;
                this.ApplicationPools = saved.ApplicationPools;
            }
        }

        /// <summary>
        /// A site's start or stop takes effect at once, as in IIS, without CommitChanges.
        /// </summary>
        internal static void SaveState(Site site)
        {
            var saved = new ServerManager();
            var savedSite = saved.Sites[site.Name];
            if (savedSite == null)
                return;
            savedSite.State = site.State;
            saved.CommitChanges();
        }

        public void CommitChanges()
        {
            var saved = new Configuration() { Sites = this.Sites, ApplicationPools = this.ApplicationPools };
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(saved, new JsonSerializerOptions() { WriteIndented = true }));
        }

        private class Configuration
        {
            public SiteCollection Sites { get; set; }
            public ApplicationPoolCollection ApplicationPools { get; set; }
        }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name] => this.FirstOrDefault(it => it.Name == name);

        /// <summary>
        /// A site with a root application whose "/" directory is the path, bound to the port.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            var app = new Application() { Path = "/" };
            app.VirtualDirectories.Add(new VirtualDirectory() { Path = "/", PhysicalPath = physicalPath });
            var site = new Site() { Name = name };
            site.Applications.Add(app);
            site.Bindings.Add($"*:{port}:", "http");
            this.Add(site);
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; }
        public bool ServerAutoStart { get; set; }
        /// <summary>
        /// State is a settable string here, whereas in Microsoft.Web.Administration it is a
        /// read-only ObjectState that the server reports.
        /// </summary>
        public string State { get; set; }
        public BindingCollection Bindings { get; set; } = new BindingCollection();
        public List<Application> Applications { get; set; } = new List<Application>();

        public void Stop()
        {
            // Only the state saved in the JSON file changes, and only if the site was committed
            // there; no server is stopped.
            this.State = "Stopped";
            ServerManager.SaveState(this);
        }

        public void Start()
        {
            this.State = "Started";
            ServerManager.SaveState(this);
        }
    }

    public class BindingCollection : List<Binding>
    {
        public Binding Add(string bindingInformation, string protocol)
        {
            var binding = new Binding() { BindingInformation = bindingInformation, Protocol = protocol };
            this.Add(binding);
            return binding;
        }
    }

    public class Binding
    {
        public string BindingInformation { get; set; }
        public string Protocol { get; set; }
    }

    public class Application
    {
        public string Path { get; set; }
        public string ApplicationPoolName { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; set; } = new VirtualDirectoryCollection();
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        public VirtualDirectory this[string path] => this.FirstOrDefault(it => it.Path == path);
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }
        public string PhysicalPath { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name] => this.FirstOrDefault(it => it.Name == name);

        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool() { Name = name };
            this.Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public string ManagedRuntimeVersion { get; set; }
    }
}
