/*
 * Contract content item in the "projects" repository with its validity range, type, billing
 * period, price and text, plus the task records linked to it by their ContractUUID.
 */
using Elvavex.Contents;
using Elvavex.Web;
using ProjectsLib.Services;

using System;
using System.Collections.Generic;

namespace ProjectsNS.Models {
    public class Contract : ContentBase {

        public override int Priority => 2;


        public Contract() : base("Contract") {
            this.Repository = "projects";
        }

        public virtual string Description {
            get;set;
        }
        public virtual int? Type {
            get;set;
        }
        public virtual DateTime? DateFrom {
            get;set;
        }
        public virtual DateTime? DateTo {
            get;set;
        }
        /// <summary>
        /// Unlike the other numeric fields this one is not nullable, so an unset billing period
        /// reads as 0.
        /// </summary>
        public virtual int BillingPeriod {
            get; set;
        }
        public virtual decimal? Price {
            get;set;
        }
        public virtual string Text {
            get; set;
        }
        [ForeignKey("ContractUUID")]
        public IEnumerable<TaskProcessing> TaskProcessings { get; set; }

    }
}
