/*
 * Registers the projects module with a dependency injection container. One extension method
 * registers the content types, which are persisted under a repository named "projects". The other
 * registers three services as transient, so each resolve gives a new instance.
 */
using Elvavex.Persistency;
using ProjectsLib.Services;
using ProjectsNS.Models;
using ProjectsNS.Models.Editables;
using ProjectsNS.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Helpers
{
    public static class ProjectsLibHelper
    {
        public static void AddProjecsLibContents(this IServiceCollection services)
        {
            // The options are added as a ready-made instance, so resolving
            // RepositoryContextPersistableOptions returns this one object with its repository
            // name.
            services.AddSingleton<RepositoryContextPersistableOptions>(new RepositoryContextPersistableOptions()
            {
                RepositoryName = "projects",
            });
            CoreWebHelper.AddContentWithDefaults<Hosting>(services);
            CoreWebHelper.AddContentWithEditable<Client, ClientEditable>(services);
            CoreWebHelper.AddContentWithEditable<Project, ProjectEditable>(services);
            CoreWebHelper.AddContentWithDefaults<Contract>(services);
            CoreWebHelper.AddContentWithEditable<TaskProcessing, TaskProcessingEditables>(services);
            CoreWebHelper.AddContentWithEditable<Time, TimeEditable>(services);
            CoreWebHelper.AddContentWithDefaults<ImportId>(services);
        }

        public static void AddProjecsLib(this IServiceCollection services)
        {
            services.AddTransient<GoogleImportService>();
            services.AddTransient<InvoiceService>();
            services.AddTransient<ProjectService>();
        }
    }
}
