/*
 * Client content item stored in the "projects" repository, holding a title, an HTML description
 * and the projects linked to it through their ParentUUID.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;

using System.Collections.Generic;

namespace ProjectsNS.Models {
    public class Client : ContentBase {

        [ForeignKey("ParentUUID")]
        public IEnumerable<Project> Projects { get; set; }
        public override int Priority => 2;


        public Client() : base("Client") {
            this.Repository = "projects";
        }

        public virtual string Title {
            get;set;
        }

        public virtual string Description {
            get;set;
        }

    }
}
