/*
 * Editor definition for Client: it lists the fields shown in the edit form, decides which popup
 * and delete actions are offered, and reloads the client together with its projects so those
 * decisions see current data.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Elvavex.Web.Models;
using Microsoft.EntityFrameworkCore;
using ProjectsNS.Models;

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static Elvavex.Helpers.EditableHelpers;

namespace ProjectsNS.Models.Editables {
    public class ClientEditable : EditableBase<Client> {
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context) {
            yield return this.Field(c => c.Title).WithTitle("Název").WithGrid(1);
            yield return this.Field(c => c.Description).WithEditor( EditFieldType.HTMLEditor).WithTitle("Popis").WithoutGrid();
                yield return this.Field(c => c.Projects).WithGroup("Projekty").WithMultiObjectEditor<Project>(o => {
                    // Nested project editors hide ParentUUID, because the parent is the client
                    // being edited.
                    o.OnGetFields = e => ((IEditable)e).GetFields(context).Where(it => it.Name != "ParentUUID");
                    o.OnNewItem = null;
                });

        }
        public override EditableOptions GetOptions(EditableContext context) {
            var target = context.GetTarget<Client>();
            return new EditableOptions() {
                AllowPopupCreate = true,
                AllowPopupEdit = true,
                AllowDelete = !(target?.Projects?.Any() ?? true)
            };
        }

        public override void RefreshTarget(EditableContext context) {
            if (context.Target != null) {
                var target = (Client)context.Target;
                using (var ctx = RepositoryDbContext.Create(target.Repository)) {
                    target = ctx.Set<Client>().Where(it => it.UUID == target.UUID).Include(it => it.Projects).FirstOrDefault();
                    context.Target = target;
                }
            }
        }
    }
}
