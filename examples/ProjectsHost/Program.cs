// The host example: does the CMS's part of loading the module, then runs the job named by the
// first argument in the current directory (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Elvavex.Web.Models;
using Elvavex.Web.Services.Editable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProjectsLib.Services;
using ProjectsNS.Models;
using ProjectsNS.Services;

// Builds a service container with single-line console logging and the ProjectsLib registrations,
// hands it to Elvavex.Environment, then runs the one command named by the first argument, reading
// the remaining arguments by position. The form command loads a stored content by entity class
// name and key, lets the IEditable keyed by that name refresh it, and prints the editable's
// options and fields; printFields recurses into multi-object fields through the item type's own
// editable. The other commands call ProjectService, GoogleImportService, InvoiceService,
// SvnDeployService or IISService and print the result. The exit code is 0 after a command and 1
// for an unknown or missing one.
var services = new ServiceCollection();
services.AddLogging(b => b.AddSimpleConsole(o => o.SingleLine = true));
services.AddProjecsLibContents();
services.AddProjecsLib();
using var provider = services.BuildServiceProvider();
Elvavex.Environment.ServiceProvider = provider;

// Optional positions give null when absent, while required ones are read as args[i] and throw
// IndexOutOfRangeException when missing.
string arg(int i) => args.Length > i ? args[i] : null;
var projects = provider.GetRequiredService<ProjectService>();
switch (arg(0))
{
    case "form":
        {
            object target;
            using (var ctx = RepositoryDbContext.Create("projects"))
                target = ctx.Find(ctx.Model.GetEntityTypes().Single(it => it.ClrType.Name == args[1]).ClrType, args[2]);
            // The editable is resolved under the same name as the entity class, so that name must
            // also be its registration key.
            var editable = provider.GetRequiredKeyedService<IEditable>(args[1]);
            var context = new EditableContext() { Target = target };
            // RefreshTarget runs before the null check because it may replace or clear Target; a
            // missing key is only reported after it.
            editable.RefreshTarget(context);
            if (context.Target == null)
                throw new Exception($"{args[1]} {args[2]} not found.");
            var options = editable.GetOptions(context);
            Console.WriteLine($"{args[1]} {args[2]}: EditTitle={options.EditTitle} AllowPopupCreate={options.AllowPopupCreate} AllowPopupEdit={options.AllowPopupEdit} AllowDelete={options.AllowDelete} AllowAutosave={options.AllowAutosave}");
            printFields(editable.GetFields(context), context.Target, "  ");
            break;
        }
    case "save-task":
        {
            TaskProcessing task;
            using (var ctx = RepositoryDbContext.Create("projects"))
            {
                // The title is committed before the Saved event fires, so the handler sees the
                // stored value; GoogleId is printed afterwards, after the handler has run.
                task = ctx.Find<TaskProcessing>(args[1]) ?? throw new Exception($"TaskProcessing {args[1]} not found.");
                task.Title = args[2];
                ctx.SaveChanges();
            }
            var editable = provider.GetRequiredKeyedService<IEditable>(nameof(TaskProcessing));
            await editable.OnEvent(new EditableEventArgs() { EventType = EditableEventType.Saved, Context = new EditableContext() { Target = task } });
            Console.WriteLine($"Saved {task.Title}, event {task.GoogleId}");
            break;
        }
    case "import-google":
        await provider.GetRequiredService<GoogleImportService>().ImportGoogleTasks(new ConsoleProgress(),
            arg(1) == null ? null : DateTime.Parse(arg(1)), arg(2) == null ? null : DateTime.Parse(arg(2)));
        break;
    case "check-bank":
        provider.GetRequiredService<InvoiceService>().CheckBankFromMail();
        break;
    case "check-cvs":
        {
            var hosting = arg(3) == null ? null : new Hosting() { DomainName = arg(3) };
            // "-" stands for no version control URL; for example, "check-cvs Shop - host" checks
            // project Shop with VersionControlUrl null against a Hosting whose DomainName is
            // "host".
            var url = projects.CheckCvs(new Project() { Name = args[1], VersionControlUrl = args[2] == "-" ? null : args[2] }, hosting);
            Console.WriteLine(url ?? "none");
            break;
        }
    case "checkout":
        projects.Checkout(new Project() { Name = args[1], VersionControlUrl = args[2] }, args[3]);
        Console.WriteLine($"Checked out into {args[3]}");
        break;
    case "hosting-update":
        Console.WriteLine("Revision " + await projects.SvnHostingUpdate(null, new Hosting() { DomainName = args[1] }));
        break;
    case "deploy":
        {
            var deploy = new SvnDeployService(args[1]);
            // An unknown request throws here, before anything is printed.
            object answer = args[2] switch
            {
                "info" => deploy.GetServiceInfo(),
                "status" => deploy.GetStatus(),
                "update" => deploy.Update(),
                "checkout" => deploy.Checkout(),
                _ => throw new ArgumentException("Unknown deploy request " + args[2]),
            };
            Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(answer, Newtonsoft.Json.Formatting.Indented));
            break;
        }
    case "css-version":
        {
            // The project name is the last segment of the full path; for example, "." run inside a
            // folder named Shop gives "Shop".
            var project = new Project() { Name = System.IO.Path.GetFileName(System.IO.Path.GetFullPath(args[1])) };
            var info = projects.GetCssVersion(project, args[1]);
            printVersion(info);
            // The version is written only when one was found and a new one was given; it is then
            // read again to show the result. new Version throws on malformed text.
            if (info != null && arg(2) != null)
            {
                projects.SetVersion(info, new Version(args[2]));
                printVersion(projects.GetCssVersion(project, args[1]));
            }
            break;
        }
    case "debug-local":
        Console.WriteLine("Site " + await projects.DebugOnLocal(new Project() { Name = args[1], VersionControlUrl = arg(2) }));
        break;
    case "create-site":
        // Missing optional arguments become empty strings, not null.
        new IISService().CreateSite(args[1], args[2], arg(3) ?? "", arg(4) ?? "");
        Console.WriteLine($"Site {args[1]} created");
        break;
    default:
        Console.WriteLine("Commands: form, save-task, import-google, check-bank, check-cvs, checkout, hosting-update, deploy, css-version, debug-local, create-site (see README.md)");
        return 1;
}
return 0;

void printVersion(ProjectsLib.Models.VersionInfo info)
{
    Console.WriteLine(info == null ? "No version" :
        $"Site={info.SiteName} WebConfig={info.WebconfigVersion} SiteVersion={info.SiteVersion} Version={info.Version} Unknown={info.Unknown}");
}

void printFields(IEnumerable<EditableFieldInfo> fields, object target, string indent)
{
    foreach (var field in fields)
    {
        // The value is read by reflection from the property named like the field; it is null when
        // the target is null or has no such property.
        var value = target?.GetType().GetProperty(field.Name)?.GetValue(target);
        Console.WriteLine($"{indent}{field.Name}: Title={field.Title} Editor={field.Editor} Grid={field.Grid}{(field.GridOrder == null ? "" : "(" + field.GridOrder + ")")} Group={field.Group}"
            + (value is string || value is not IEnumerable ? $" Value={value}" : ""));
        var lookup = field.LookupOptions;
        if (lookup != null)
            Console.WriteLine($"{indent}  lookup {field.ItemType.Name}: Repository={lookup.RepositoryName} Type={lookup.LookupType} Key={lookup.LookupKey} Fields={string.Join(",", lookup.LookupFields ?? new string[0])} Order={lookup.Order} AllowNull={lookup.AllowNull}");
        if (field.MultiObjectOptions != null)
        {
            // The item editable is looked up by the item class name, and OnGetFields receives it
            // as a plain object.
            var itemEditable = provider.GetRequiredKeyedService<IEditable>(field.ItemType.Name);
            var itemFields = field.MultiObjectOptions.OnGetFields(itemEditable).ToList();
            Console.WriteLine($"{indent}  items of {field.ItemType.Name}, fields: {string.Join(", ", itemFields.Select(it => it.Name))}, new item: {(field.MultiObjectOptions.OnNewItem == null ? "no" : "yes")}");
            // A null or non-collection value gives no items; each item must implement IUUID or the
            // cast throws, and nesting adds four spaces of indent per level.
            foreach (var item in (value as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                Console.WriteLine($"{indent}  - {field.ItemType.Name} {((IUUID)item).UUID}");
                printFields(itemFields, item, indent + "    ");
            }
        }
    }
}

/// <summary>
/// Shows the import's progress on the console.
/// </summary>
class ConsoleProgress : IProgressControl
{
    public Task LogMessage(string message)
    {
        Console.WriteLine(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Progress counts are dropped; only LogMessage text reaches the console.
    /// </summary>
    public Task Init(int total, int current) => Task.CompletedTask;

    public Task IncrementMain(int step) => Task.CompletedTask;

    public Task Finish() => Task.CompletedTask;
}
