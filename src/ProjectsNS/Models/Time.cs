/*
 * Billable time entry with a rate and a total time, linked to a project and a payment, plus small
 * login types and an invoice-selection item that pairs a time entry with its project.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Claims;

namespace ProjectsNS.Models {
    
    public class Time : ContentBase {

        [NotMapped]
        public decimal Price => TotalTime.GetValueOrDefault() * Rate.GetValueOrDefault();
        public override int Priority => 2;


        public Time() : base("Time") {
            this.Repository = "projects";
        }

        public virtual string Description {
            get;set;
        }
        public virtual DateTime? Date {
            get;set;
        }
        public virtual decimal? Rate {
            get;set;
        }
        public virtual string ProjectUUID {
            get;set;
        }
        public virtual string PaymentUUID {
            get;set;
        }
        public virtual decimal? TotalTime {
            get;set;
        }
    }
}

namespace ProjectsNS.Models {
    public class LoginData {
        public string UserName {
            get; set;
        }
        public string Password {
            get; set;
        }
    }
    /// <summary>
    /// Adds no members; it only tells client logins apart from project logins by type.
    /// </summary>
    public class ClientLoginData : LoginData {

    }
    public class ProjectLoginData : LoginData{
        
    }

    public class TimeToInvoiceItem {
        public Time Time {
            get;
            set;
        }
        public Project Project { 
            get; set; 
        }
        /// <summary>
        /// Starts false, so no item is selected until set explicitly.
        /// </summary>
        public bool Selected {
            get;
            set;
        } = false;
    }
}
