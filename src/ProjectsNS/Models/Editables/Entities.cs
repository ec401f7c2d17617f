/*
 * Describes how the editing framework shows and edits projects, processing tasks and time entries.
 * Each editable class yields field descriptors with a title, an editor kind and an optional grid
 * column, and some also supply form options. Project editing reloads its target together with its
 * time entries, and its nested time list reuses the time entry fields. Saving a processing task
 * also pushes it to the import service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Elvavex;
using Elvavex.Contents;

using Elvavex.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Services.Editable;

using ProjectsNS.Services;

namespace ProjectsNS.Models.Editables
{
	public class ProjectEditable : EditableBase<Project>
	{
		public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
		{
			yield return this.Field(it => it.Name)
				.WithTitle("Název")
				.WithGrid()
			;

			// The client's UUID is stored in ParentUUID, while the client's Title is what is shown
			// and sorted on; with AllowNull false, a project cannot be left without a client.
			yield return this.Field(it => it.ParentUUID)
				.WithTitle("Klient")
				.WithLookupEditor<Client>(o => 
				{
					o.RepositoryName = "projects";
					o.AllowNull = false;
					o.LookupType = LookupType.SingleValue;
					o.LookupKey = nameof(IUUID.UUID);
					o.LookupFields = new List<string>() { nameof(Client.Title) };
					o.Order = nameof(Client.Title);
					return o;
				})
				.WithGrid()
			;

			yield return this.Field(it => it.Description)
				.WithTitle("Popis")
				.WithEditor(EditFieldType.Area)
			;

			yield return this.Field(it => it.DomainName)
				.WithTitle("Doména")
				.WithGrid()
			;

			yield return this.Field(it => it.DomainInfo)
				.WithTitle("Info k doméně")
				.WithEditor(EditFieldType.Area)
			;

			yield return this.Field(it => it.VersionControlUrl)
				.WithTitle("Verzování svn/git")
			;

			// Time entries are edited inline as a nested list: OnGetFields asks each entry's own
			// editable for its fields and drops ProjectUUID, since the owning project is already
			// fixed by the parent.
			yield return this.Field(it => it.Times)
				.WithGroup("Časy")
				.WithMultiObjectEditor<Time>(o => 
				{
					o.OnGetFields = e => ((IEditable)e).GetFields(context)
						.Where(it => it.Name != nameof(Time.ProjectUUID));
					o.OnNewItem = null;
				})
			;
		}

		/// <summary>
		/// Projects can be created and edited in a popup, but deletion is turned off.
		/// </summary>
		public override EditableOptions GetOptions(EditableContext context)
		{
			return new EditableOptions()
			{
				EditTitle = "Upravit projekt",
				AllowPopupCreate = true,
				AllowPopupEdit = true,
				AllowDelete = false,
			};
		}

		/// <summary>
		/// The project is re-read from its own repository with Include, so Times is filled for the
		/// nested time editor; if no row matches the UUID, FirstOrDefault leaves Target null.
		/// </summary>
		public override void RefreshTarget(EditableContext context)
		{
			if (context.Target != null)
			{
				var target = (Project)context.Target;

				using (var db = RepositoryDbContext.Create(target.Repository))
				{
					target = db.Set<Project>()
						.Where(it => it.UUID == target.UUID)
						.Include(it => it.Times)
						.FirstOrDefault()
					;

					context.Target = target;
				}
			}
		}
	}

	public class TaskProcessingEditables : EditableBase<TaskProcessing>
	{
		public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
		{
			yield return this.Field(it => it.Title);
			yield return this.Field(it => it.Date).WithEditor(EditFieldType.Date);
			yield return this.Field(it => it.Time).WithEditor(EditFieldType.Number);
		}

		/// <summary>
		/// The base handling runs first, so the calendar update sees the event after the framework
		/// has processed it.
		/// </summary>
		public async override Task OnEvent(EditableEventArgs e)
		{
			await base.OnEvent(e);

			// The calendar entry is updated only for the Saved event type, so an edited title is
			// written back; other events leave it untouched.
			if (e.EventType == EditableEventType.Saved)
			{
				var google = Elvavex.Environment.GetService<GoogleImportService>();
				await google.UpdateEvent(e.Context.GetTarget<TaskProcessing>());
			}
		}
	}

	public class TimeEditable : EditableBase<Time>
	{
		public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
		{
			// Links an entry to a project chosen by Name from the projects repository.
			yield return this.Field(it => it.ProjectUUID)
				.WithLookupEditor<Project>(o => 
				{
					o.RepositoryName = "projects";
					o.LookupFields = new[] { nameof(Project.Name) };
					return o;
				})
			;

			yield return this.Field(it => it.Date)
				.WithEditor(EditFieldType.Date);

			yield return this.Field(it => it.TotalTime)
				.WithEditor(EditFieldType.Number);

			yield return this.Field(it => it.Rate)
				.WithEditor(EditFieldType.Number);

			yield return this.Field(it => it.Description)
				.WithEditor(EditFieldType.Code);
		}

		/// <summary>
		/// Autosave is off for time entries.
		/// </summary>
		public override EditableOptions GetOptions(EditableContext context)
		{
			return new EditableOptions()
			{
				AllowAutosave = false,
			};
		}
	}
}
