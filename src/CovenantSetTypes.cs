/*
 * Data holders for covenant checks: one record per evaluated covenant, one per check of a whole
 * set with its approval state, and the covenant set definition itself. Result wrappers pair each
 * of the last two with a Failed flag and ErrorText. A covenant check points to its set check
 * through the nullable IdCovenantSetCheck, so it can exist without one.
 */
using System;
using cz.belletix.isor.BaseObjects;
using cz.belletix.db;

namespace cz.belletix.isor.Covenants
{
    public struct CovenantCheckInfo
    {
        public long IdCovenantCheck;
        public long? IdCovenantSetCheck;
        public long IdCovenantInSet;
        public decimal? EvaluatedValue;
        public decimal? EvaluatedValueDiff;
        public long? IdOperator;
        public decimal? BoundaryValue;
        /// <summary>
        /// Fulfils, FulfilsInFrequency and IncludeInCalculation are strings here, unlike the bool
        /// flags of CovenantInSetInfo.
        /// </summary>
        public string Fulfils;
        public string FulfilsInFrequency;
        public string IncludeInCalculation;
    }
    
    /// <summary>
    /// Of the structs in these files, only this one is marked Serializable.
    /// </summary>
    [Serializable]
    public struct CovenantSetCheckInfo
    {
        public long IdCovenantSetCheck;
        public long IdCovenantSet;
        public long IdData;
        public string Fulfils;
        public string FulfilsInFrequency;
        public long? IdApprover;
        public DateTime? ApproveDate;
        public string StateCode;
        public string StateName;
    }

    public struct CovenantSetInfo
    {
        public long IdCovenantSet; 
        public string Code;
        public string Name;
        public string StateCode;
        public string StateName;
        public long IdPartner;
        public string EWS;
        public string Review;
        public DateTime BusinessYearStart;
        public long IdFrequency;
        public long AccountingInterval;
        public string Ultim;
        public long? UltimAccountingInterval;
        public long? IdSegment;
        public long IdDataTemplate;
        public long IdAM;
        public DateTime? ValidFrom;
        public DateTime? ValidTo;
    }

    public struct GetCovenantSetCheckResult
    {
        public CovenantSetCheckInfo CovenantSetCheck;
        public bool Failed;
        public string ErrorText;
    }

    public struct GetCovenantSetResult
    {
        public CovenantSetInfo CovenantSet;
        public bool Failed;
        public string ErrorText;
    }
}
