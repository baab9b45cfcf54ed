/*
 * Represents one covenant's entry in a covenant set, mapped to the COVENANTINSET table with the
 * set and covenant ids plus an optional operator, boundary value, currency, unit, scale and check
 * frequency. Setters keep the change flag that Save checks before writing inside a transaction.
 * LoadByIds looks up the single row for a set, covenant and internal flag and then loads it.
 * IsInFrequency decides whether the entry is checked for a period ending on a given date: it reads
 * a frequency code from a baseList and compares month and day of computed period ends through
 * EqualDates.
 */
using cz.belletix.db;
using cz.belletix.db.Mapping;
using cz.belletix.isor.BaseObjects;
using System;
using System.Data;

namespace cz.belletix.isor.Covenants
{
    #region class CovenantInSet

    [TableAttribute("COVENANTINSET", "IDCOVENANTINSET")]
    public class CovenantInSet : baseObject
    {
        #region Constructors

        /// <summary>
        /// Empty constructor (new instance of the object)
        /// </summary>
        public CovenantInSet(DBLib DBLib, string codeLanguage) : base(DBLib, codeLanguage)
        {
        }

        /// <summary>
        /// Constructor - load existing object
        /// </summary>
        public CovenantInSet(DBLib DBLib, string codeLanguage, Int64 id0) : base(DBLib, codeLanguage, id0)
        {
        }

        #endregion Constructors

        #region Properties

        private String mName;

        [ColumnAttribute()]
        public String Name
        {
            get { return mName; }
            // The flag becomes true when the value differs and stays true until a successful Save
            // clears it. The other mapped setters follow the same rule.
            set { mIsChanged = mIsChanged || (value != mName); mName = value; }
        }

        private DateTime mValidFrom;

        [ColumnAttribute()]
        public DateTime ValidFrom
        {
            get { return mValidFrom; }
            set { mIsChanged = mIsChanged || (value != mValidFrom); mValidFrom = value; }
        }

        private DateTime mValidTo;

        [ColumnAttribute()]
        public DateTime ValidTo
        {
            get { return mValidTo; }
            set { mIsChanged = mIsChanged || (value != mValidTo); mValidTo = value; }
        }

        private Int64 mIdCovenantSet;

        [ColumnAttribute()]
        public Int64 IdCovenantSet
        {
            get { return mIdCovenantSet; }
            set
            {
                mIsChanged = mIsChanged || (value != mIdCovenantSet);
                mIdCovenantSet = value;
            }
        }

        private Int64 mIdCovenant;

        [ColumnAttribute()]
        public Int64 IdCovenant
        {
            get { return mIdCovenant; }
            set
            {
                mIsChanged = mIsChanged || (value != mIdCovenant);
                mIdCovenant = value;
            }
        }

        private Int64? mIdOperator;

        [ColumnAttribute()]
        public Int64? IdOperator
        {
            get { return mIdOperator; }
            set { mIsChanged = mIsChanged || value != mIdOperator; mIdOperator = value; }
        }

        private Decimal? mBoundaryValue;

        [ColumnAttribute()]
        public Decimal? BoundaryValue
        {
            get { return mBoundaryValue; }
            set { mIsChanged = mIsChanged || value != mBoundaryValue; mBoundaryValue = value; }
        }

        private Int64? mIdCurrency;

        [ColumnAttribute()]
        public Int64? IdCurrency
        {
            get { return mIdCurrency; }
            set { mIsChanged = mIsChanged || value != mIdCurrency; mIdCurrency = value; }
        }

        private Int64? mIdUnit;

        [ColumnAttribute()]
        public Int64? IdUnit
        {
            get { return mIdUnit; }
            set { mIsChanged = mIsChanged || value != mIdUnit; mIdUnit = value; }
        }

        private Int64? mIdScale;

        [ColumnAttribute()]
        public Int64? IdScale
        {
            get { return mIdScale; }
            set { mIsChanged = mIsChanged || value != mIdScale; mIdScale = value; }
        }

        private Int64? mIdCheckFrequency;

        [ColumnAttribute()]
        public Int64? IdCheckFrequency
        {
            get { return mIdCheckFrequency; }
            set { mIsChanged = mIsChanged || value != mIdCheckFrequency; mIdCheckFrequency = value; }
        }

        private DateTime? mCheckDate;

        [ColumnAttribute()]
        public DateTime? CheckDate
        {
            get { return mCheckDate; }
            set { mIsChanged = mIsChanged || value != mCheckDate; mCheckDate = value; }
        }

        private String mNote;

        [ColumnAttribute()]
        public String Note
        {
            get { return mNote; }
            set { mIsChanged = mIsChanged || value != mNote; mNote = value; }
        }

        private String mDescription;

        [ColumnAttribute()]
        public String Description
        {
            get { return mDescription; }
            set { mIsChanged = mIsChanged || value != mDescription; mDescription = value; }
        }

        private String mInclude;

        [ColumnAttribute()]
        public String Include
        {
            get { return mInclude; }
            set { mIsChanged = mIsChanged || value != mInclude; mInclude = value; }
        }

        /// <summary>
        /// Not mapped property to DB.
        /// Is derived from Include property.
        /// </summary>
        public bool IncludeBool
        {
            get { return Include == "Y"; }
            // Only exactly "Y" reads true. The setter goes through Include, so the change flag
            // follows the mapped column.
            set { Include = value ? "Y" : "N"; }
        }

        private String mIsInternal;

        [ColumnAttribute()]
        public String IsInternal
        {
            get { return mIsInternal; }
            set { mIsChanged = mIsChanged || value != mIsInternal; mIsInternal = value; }
        }

        /// <summary>
        /// Not mapped property to DB.
        /// Is derived from IsInternal property.
        /// </summary>
        public bool IsInternalBool
        {
            // Same "Y"/"N" mapping as IncludeBool, applied to IsInternal.
            get { return IsInternal == "Y"; }
            set { IsInternal = value ? "Y" : "N"; }
        }

        #endregion Properties

        #region Methods

        public long EndCovenantInSet(long idUser)
        {
            // ValidTo becomes one second before the current time, which closes the entry's
            // validity from now on. The object is then saved through the base overload that takes
            // only the user id.
            this.ValidTo = DateTime.Now.AddSeconds(-1);
            return base.Save(idUser);
        }

        /// <summary>
        /// Odchytka na dotaz pro vybrani dat z DB
        /// </summary>
        protected override void setMyEntity()
        {
            mEntity = "COVENANTINSET";
        }

        /// <summary>
        /// Set the properties of the current object by the given id
        /// Overrides virtual function Load in baseObject
        /// </summary>
        public override bool Load(long iD)
        {
            return base.Load(iD);
        }

        /// <summary>
        /// Save current object and returns its id
        /// </summary>
        public override long Save(bool saveAlways, long iDUser)
        {
            // Returns 0 without writing when nothing changed and saving is not forced. Otherwise
            // it returns the id on success or -1001 on failure.
            if (!mIsChanged && !saveAlways) return 0;

            bool locBeginTransaction = DB.BeginTransaction();

            try
            {
                mID = base.Save(saveAlways, iDUser);

                if (locBeginTransaction) { DB.CommitTransaction(); }

                // Cleared only after the save and commit succeed. On failure the object stays
                // marked as changed, and the exception, with any rollback error swallowed, is kept
                // in mLastError.
                mIsChanged = false;
                SetLog("Uložení CovenantInSet", iDUser, "", ID);
                return ID;
            }
            catch (Exception e)
            {
                try { if (locBeginTransaction) { DB.RollbackTransaction(); } } catch { }
                mLastError = e; return -1001;
            }
        }

        /// <summary>
        /// Loads only when exactly one row matches the covenant, set and internal flag (Y for true,
        /// N for false). With no row or several rows it returns false, and Load is not called.
        /// </summary>
        public bool LoadByIds(long idCovenantSet, long idCovenant, bool isInternal)
        {
            string query = @"SELECT t.IDCOVENANTINSET
							FROM COVENANTINSET t
							WHERE t.IDCOVENANT = @IDCOV AND t.IDCOVENANTSET = @IDSET AND ISINTERNAL = @ISINTERNAL";

            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("IDCOV", idCovenant);
            pc.AddLong("IDSET", idCovenantSet);
            pc.AddString("ISINTERNAL", isInternal ? "Y" : "N");

            DataTable dt = DB.GetDataTable(query, pc);

            if (dt.Rows.Count == 1)
            {
                return Load(Convert.ToInt64(dt.Rows[0]["IDCOVENANTINSET"]));
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Bool hodnota ve způsobu ověřování je nebo není investor v danné frekvenci.
        /// </summary>
        /// <param name="busYearStart">Počátek PROJEKTU</param>
        /// <param name="dataEndDate">Datum ukončení běžného období, pro které chceme data sledovat</param>
        /// <param name="CheckFreqCode">Frekvence podle menší jednotkovky (Například: MONTHLY, QUARTERLY...)</param>
        public bool IsInFrequency(DateTime busYearStart, DateTime dataEndDate, out string CheckFreqCode)
        {
            // The out code starts empty and stays empty when IdCheckFrequency is null; in that
            // case the method returns false.
            CheckFreqCode = string.Empty;
            if (this.IdCheckFrequency != null)
            {
                // The frequency is a baseList item built from IdCheckFrequency. Its Code, not the
                // id, selects the rule below, and the same code is handed back to the caller.
                baseList checkFreq = new baseList(DB, this.CodeLanguage, (long)this.IdCheckFrequency);
                CheckFreqCode = checkFreq.Code;

                if (checkFreq.Code == "CHECKFREQ_EXACT")
                {
                    // An exact frequency with no CheckDate falls through to the final false.
                    if (this.CheckDate != null)
                    {
                        // Only month and day are compared, so a CheckDate of 30 June matches a
                        // period ending 30 June in any year.
                        return EqualDates((DateTime)this.CheckDate, dataEndDate);
                    }
                }
                else
                {
                    // monInt is the period length in months. The season code returns true for any
                    // date, and an unknown code returns false without checking dates.
                    int monInt = 0;
                    switch (checkFreq.Code)
                    {
                        case "CHECKFREQ_MONTHLY": monInt = 1; break;
                        case "CHECKFREQ_QUARTERLY": monInt = 3; break;
                        case "CHECKFREQ_HALFYEARLY": monInt = 6; break;
                        case "CHECKFREQ_ANNUAL": monInt = 12; break;
                        case "CHECKFREQ_SEASON": return true;
                        default:
                            return false;
                    }

                    // The loop covers one year from busYearStart, running while i * monInt stays
                    // within 12. This gives 12 period ends for monthly, 4 for quarterly, 2 for
                    // half-yearly and 1 for annual.
                    for (int i = 1; i * monInt <= 12; i++)
                    {
                        // Each period ends the day before the next period starts. With
                        // busYearStart on 1 January and quarterly checks, i = 1 gives 1 April
                        // minus one day, which is 31 March, followed by 30 June, 30 September and
                        // 31 December.
                        DateTime dateOfPeriod = busYearStart.AddMonths(i * monInt).AddDays(-1);

                        // dataEndDate also matches when it falls one day before the computed end,
                        // so for the period ending 31 March a date of 30 March is accepted as
                        // well.
                        if (EqualDates(dateOfPeriod, dataEndDate) || EqualDates(dateOfPeriod.AddDays(-1), dataEndDate))
                        {
                            return true; //Frakce se v tomto dottazníku má počítat
                        }
                    }
                }
            }
            return false; //Frakce se nemá počítat nebo je to chyba v podmínkách
        }

        private bool IsLastDayInMonth(DateTime d)
        {
            // The day is the month's last when the next day belongs to another month; 28 February
            // in a non-leap year gives 1 March, so the result is true.
            return d.AddDays(1).Month != d.Month;
        }

        private bool EqualDates(DateTime d1, DateTime d2)
        {
            // Years are ignored. Months must match and days must match, except in February, where
            // two last days count as equal, so 28 February of a common year matches 29 February of
            // a leap year.
            return (d1.Month == d2.Month
                && (d1.Day == d2.Day || (d1.Month == 2 && IsLastDayInMonth(d1) && IsLastDayInMonth(d2))));
        }

        #endregion Methods
    }

    #endregion class CovenantInSet
}
