/*
 * Project content item in the "projects" repository: descriptive and billing fields, domain and
 * version control data, and navigation collections for its contracts and hostings (by ParentUUID)
 * and its task records and time entries (by ProjectUUID).
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ProjectsNS.Models {
    
    public class Project : ContentBase {

        [ForeignKey("ParentUUID")]
        public IEnumerable<Contract> Contracts { get; set; }
        [ForeignKey("ProjectUUID")]
        public IEnumerable<TaskProcessing> TaskProcessings { get; set; }
        [ForeignKey("ProjectUUID")]
        public IEnumerable<Time> Times { get; set; }
        [ForeignKey("ParentUUID")]
        public IEnumerable<Hosting> Hostings { get; set; }



        /// <summary>
        /// Priority 2 is the same value every model in these files returns.
        /// </summary>
        public override int Priority => 2;


        public Project() : base("Project") {
            this.Repository = "projects";
        }

        public virtual string Name {
            get;set;
        }
        public virtual string Description {
            get;set;
        }
        public virtual string InvoiceAddress {
            get;set;
        }
        public virtual string DomainName {
            get;set;
        }
        public virtual string DomainInfo {
            get;set;
        }
        public virtual string KnownPaths {
            get; set;
        }

        public virtual string VersionControlUrl {
            get; set;
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public VersionControlType VersionControlType => ProjectService.GetVersionControlType(VersionControlUrl);
    }
}
