// Stand-in for the Elvavex CMS environment and persistency options (not part of this module): the
// host hands its service provider to Environment.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex
{
    public static class Environment
    {
        public static IServiceProvider ServiceProvider { get; set; }

        public static T GetService<T>()
        {
            return ServiceProvider.GetRequiredService<T>();
        }
    }
}

namespace Elvavex.Persistency
{
    public class RepositoryContextPersistableOptions
    {
        public string RepositoryName { get; set; }
    }
}
