/*
 * Work record in the "projects" repository that GoogleImportService creates or updates from
 * calendar events matched by GoogleId; ProjectUUID and ContractUUID tie it to a project and a
 * contract.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace ProjectsNS.Models {
    public class TaskProcessing : ContentBase {

        public override int Priority => 2;

        public TaskProcessing() : base("TaskProcessing") {
            this.Repository = "projects";
        }

        public virtual string Title {
            get;set;
        }
        public virtual string GoogleId {
            get;set;
        }
        public virtual DateTime? Date {
            get; set;
        }
        /// <summary>
        /// Fractional hours; the import stores the event duration here, e.g. 1.5.
        /// </summary>
        public virtual decimal? Time {
            get; set;
        }
        public virtual string ProjectUUID {
            get;set;
        }
        public virtual string ContractUUID {
            get;set;
        }
    }
}
