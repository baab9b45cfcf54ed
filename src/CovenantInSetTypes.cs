/*
 * Plain data types for covenants with no logic of their own. Enums give a value's unit and scale,
 * and one struct carries a coded value. Other structs hold a covenant's settings within one set
 * and the covenant it pairs with. Two result wrappers hold a record plus a Failed flag and
 * ErrorText.
 */
using System;
using cz.belletix.isor.BaseObjects;
using cz.belletix.db;

namespace cz.belletix.isor.Covenants
{
    public enum DataItemUnit {UNIT_NONE = 0, UNIT_ABSOLUTE = 1, UNIT_PERCENT = 2, UNIT_RATIO =3}; 
    /// <summary>
    /// Each member except SCALE_NONE equals its multiplier, so (long)SCALE_MILLION gives 1000000;
    /// the largest, 1000000000, still fits the enum's int backing type.
    /// </summary>
    public enum DataItemScale { SCALE_NONE = 0, SCALE_UNIT = 1, SCALE_THOUSAND = 1000, SCALE_MILLION = 1000000, SCALE_MILLIARD = 1000000000 }; 
   
    public struct DataItemValueInfo
    {
        public string Code;
        public decimal ItemValue;
        public long IdCurrency;
        public DataItemUnit Unit;
        public DataItemScale Scale;
    }
        
    /// <summary>
    /// Kovenant pouzity pro konkretni CovenantSet
    /// </summary>
    public struct CovenantInSetInfo
    {
        public long IdCovenantInSet;
        public long IdConvenantSet;
        public long IdConvenant;
        public long? IdOperator;
        public decimal? BoundaryValue;
        public long? IdCurrency;
        public long? IdUnit;
        public long? IdScale;
        public long? IdCheckFrequency;
        public DateTime? CheckDate;
        public string Name;
        public string Description;
        public string Note;
        public DateTime ValidFrom;
        public DateTime ValidTo;
        public bool IncludeBool;
        public bool IsInternalBool;
    }

    /// <summary>
    /// Parovaci kovenant
    /// </summary>
    public struct CovenantInfo
    {
        public long IdCovenant;
        public string Code;
        public string Name;
        public string Description;
        public string Expression;
        public string IsStandard;
        public long? IdUnit;
        public DateTime ValidFrom;
        public DateTime ValidTo;
    }

    /// <summary>
    /// As a struct its default value has Failed false, null ErrorText and both records at their
    /// defaults, so the records mean something only once Failed has been checked.
    /// </summary>
    public struct GetCovenantInSetResult
    {
        public CovenantInSetInfo CovenantInSet;
        public CovenantInfo Covenant;
        public bool Failed;
        public string ErrorText;
    }

    public struct GetCovenantCheckResult
    {
        public CovenantCheckInfo CovenantCheck;
        public bool Failed;
        public string ErrorText;
    }
}
