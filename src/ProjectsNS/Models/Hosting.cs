/*
 * Hosting record for a project: domain, admin and repository or FTP access data, database names
 * and connection strings, with a helper that builds an FTP URL carrying the credentials.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;
using System.ComponentModel.DataAnnotations.Schema;

namespace ProjectsNS.Models {
    
    public class Hosting : ContentBase {
        public string GetFtp() {
            return Path.Replace("//", $"//{PathUser}:{PathPassword}@");
        }
        [NotMapped]
        public HostingType HostingType => (HostingType)Type;
        public override int Priority => 2;

        public Hosting() : base("Hosting") {
            this.Repository = "projects";
        }

        public virtual string DomainName {
            get;set;
        }
        public virtual int Type {
            get;set;
        }
        public virtual string AdminUser {
            get; set;
        }
        public virtual string AdminPassword { 
            get; set; 
        }
        /// <summary>
        /// Připojení na git, svn nebo FTP server
        /// </summary>
        public virtual string Path {
            get; set;
        }
        public virtual string PathUser { 
            get; set;
        }
        public virtual string PathPassword { 
            get; set;
        }
        public virtual string DBName { 
            get; set; 
        }
        public virtual string RemoteDBConnection { 
            get; set; 
        }
        public virtual string LocalDBConnection { 
            get; set; 
        }
    }
}
