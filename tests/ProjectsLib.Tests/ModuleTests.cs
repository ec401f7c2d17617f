/*
 * Checks what registering the module gives: its services, and its editables keyed by type name. It
 * also checks how the Client editable loads a client's projects, decides whether deleting is
 * allowed, and describes the fields of the Projects list.
 */
using System.Linq;
using Elvavex.Contents;
using Elvavex.Web.Models;
using Microsoft.Extensions.DependencyInjection;
using ProjectsLib.Services;
using ProjectsNS.Models;
using ProjectsNS.Models.Editables;
using ProjectsNS.Services;
using Xunit;

namespace ProjectsLib.Tests
{
    public class ModuleTests : HostTest
    {
        [Fact]
        public void LoadingTheModuleGivesItsServicesAndEditables()
        {
            Assert.NotNull(this.Provider.GetService<ProjectService>());
            Assert.NotNull(this.Provider.GetService<GoogleImportService>());
            Assert.NotNull(this.Provider.GetService<InvoiceService>());
            Assert.IsType<ClientEditable>(this.Provider.GetKeyedService<IEditable>("Client"));
            Assert.IsType<ProjectEditable>(this.Provider.GetKeyedService<IEditable>("Project"));
            Assert.IsType<TimeEditable>(this.Provider.GetKeyedService<IEditable>("Time"));
            // The key for TaskProcessing maps to a class with a plural name. The test fixes that
            // pairing.
            Assert.IsType<TaskProcessingEditables>(this.Provider.GetKeyedService<IEditable>("TaskProcessing"));
        }

        [Fact]
        public void ClientFormLoadsProjectsAndAllowsDeleteOnlyWithoutThem()
        {
            var client = new Client() { Title = "Acme" };
            var empty = new Client() { Title = "Empty" };
            // The rows are saved and the context is disposed before the editable runs, so the
            // editable reads them through its own access.
            using (var ctx = RepositoryDbContext.Create("projects"))
            {
                ctx.Save(client);
                ctx.Save(empty);
                // Projects belong to a client through ParentUUID, set from the client's UUID after
                // it was saved.
                ctx.Save(new Project() { Name = "acme-web", ParentUUID = client.UUID });
                ctx.Save(new Project() { Name = "acme-shop", ParentUUID = client.UUID });
                ctx.SaveChanges();
            }
            var editable = this.Provider.GetRequiredKeyedService<IEditable>("Client");

            // The target carries only the UUID. RefreshTarget must load the rest, including
            // Projects, from the database.
            var context = new EditableContext() { Target = new Client() { UUID = client.UUID } };
            editable.RefreshTarget(context);
            // Sorted in the assertion because the loaded order is not fixed.
            Assert.Equal(new[] { "acme-shop", "acme-web" }, context.GetTarget<Client>().Projects.Select(it => it.Name).OrderBy(it => it));
            // The client with two projects may not be deleted, and the client without any may.
            Assert.False(editable.GetOptions(context).AllowDelete);

            var emptyContext = new EditableContext() { Target = new Client() { UUID = empty.UUID } };
            editable.RefreshTarget(emptyContext);
            Assert.True(editable.GetOptions(emptyContext).AllowDelete);

            var projects = editable.GetFields(context).Single(it => it.Name == nameof(Client.Projects));
            // The Projects field asks the Project editable for its fields as items of the list.
            // ParentUUID is left out there, while Name stays in.
            var itemFields = projects.MultiObjectOptions.OnGetFields(this.Provider.GetRequiredKeyedService<IEditable>("Project")).Select(it => it.Name).ToList();
            Assert.Contains(nameof(Project.Name), itemFields);
            Assert.DoesNotContain(nameof(Project.ParentUUID), itemFields);
        }
    }
}
