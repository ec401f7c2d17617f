/*
 * Maps an identifier in one schema to an identifier in another, with a free-form Data field,
 * stored in the "projects" repository as an ImportId content item.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;

namespace ProjectsNS.Models {
    
    public class ImportId : ContentBase {

        public override int Priority => 2;


        public ImportId() : base("ImportId") {
            this.Repository = "projects";
        }

        public virtual string LocalId {
            get; set;
        }
        public virtual string LocalSchema {
            get; set;
        }
        public virtual string RemoteId {
            get;set;
        }
        public virtual string RemoteSchema {
            get;set;
        }
        public virtual string Data {
            get; set;
        }
    }
}
