using cz.belletix.db;
using cz.belletix.db.Mapping;
using System;
using System.Collections;
using System.Data;

using cz.belletix.isor.BaseObjects;

namespace cz.belletix.isor.Covenants
{
    /// <summary>
    /// Result of evaluating a covenant set. Like CovenantSet, its state is kept through the object
    /// state functions, not as a column.
    /// </summary>
    [Table("COVENANTSETCHECK","IDCOVENANTSETCHECK")]
    public class CovenantSetCheck : baseObject
    {
        private long mIdCovenantSet;
        private long mIdData;
        private string mFulfils;
        private string mFulfilsInFrequency;
        private long? mIdApprover;
        private DateTime? mApproveDate;
		private string mStateCode;
		private string mStateName;

        
        public CovenantSetCheck(DBLib DBLib, string codeLanguage) : base(DBLib, codeLanguage)
        {
        }
        public CovenantSetCheck(DBLib DBLib, string codeLanguage, long id0) : base(DBLib, codeLanguage, id0)
        {
        }

        [Column]
        public long IdCovenantSet
        {
            get { return mIdCovenantSet; }
            set
            {
                mIsChanged = mIsChanged || value != mIdCovenantSet;
                mIdCovenantSet = value;
            }
        }
        [Column]
        public long IdData
        {
            get { return mIdData; }
            set
            {
                mIsChanged = mIsChanged || value != mIdData;
                mIdData = value;
            }
        }
        [Column]
        public string Fulfils
        {
            get { return mFulfils; }
            set
            {
                mIsChanged = mIsChanged || value != mFulfils;
                mFulfils = value;
            }
        }
        [Column]
        public string FulfilsInFrequency
        {
            get { return mFulfilsInFrequency; }
            set
            {
                mIsChanged = mIsChanged || value != mFulfilsInFrequency;
                mFulfilsInFrequency = value;
            }
        }
        [Column]
        public long? IdApprover
        {
            get { return mIdApprover; }
            set
            {
                mIsChanged = mIsChanged || value != mIdApprover;
                mIdApprover = value;
            }
        }
        [Column]
        public DateTime? ApproveDate
        {
            get { return mApproveDate; }
            set
            {
                mIsChanged = mIsChanged || value != mApproveDate;
                mApproveDate = value;
            }
        }

		public string StateCode
        {
            get { return mStateCode; }
			set
            {
                mIsChanged = mIsChanged || value != mStateCode;
				mStateCode = value;
            }
        }
		public string StateName
        {
            get { return mStateName; }
			set
            {
                mIsChanged = mIsChanged || value != mStateName;
				mStateName = value;
            }
        }

        #region Override Functions
        protected override void setMyEntity()
        {
            mEntity = "COVENANTSETCHECK";
        }
        public override bool Load(long iD)
        {
            bool res = base.Load(iD);
            if (res)
            {
                mStateCode = GetObjectStateCode();
                mStateName = GetObjectStateName();
            }
            return res;
        }
        /// <summary>
        /// Same save pattern as CovenantSet: 0 when unchanged and not forced, and -1001 with
        /// mLastError set on failure, after a rollback of the transaction this call opened.
        /// </summary>
        public override long Save(bool saveAlways, long iDUser)
        {
            if (!mIsChanged && !saveAlways)
                return 0;
            bool started = DB.BeginTransaction();
            try
            {
                mID = base.Save(saveAlways, iDUser);
                if (mID > 0)
                {
                    SetState(StateCode);
                }
                if (started) DB.CommitTransaction();
                mIsChanged = false;
                SetLog("Uložení CovenantSetCheck", iDUser, "", ID);
                return ID;
            }
            catch (Exception e)
            {
                try
                {
                    if (started) DB.RollbackTransaction();
                }
                catch { }
                mLastError = e;
                return -1001;
            }
        }
        #endregion


        /// <summary>
        /// Each covenant check is recalculated and saved. The set result is the worst result among
        /// the checks that are both included in calculation and included in the set. Ranking
        /// follows FulfilsValue, and with no such checks the result stays YES and NOT_IN_FREQUENCY.
        /// The new values are only assigned to this object; the caller saves them.
        /// </summary>
        public void CalculateSetCheck(Hashtable dataItemValues, DateTime busYearStart, DateTime dataEndDate, long idUser)
        {
            DataTable dt = GetCovenantChecks(0); //všechny covenanty
            string fulfils = CovenantCheck.FULFILS_YES;
            string fulfilsInFrequency = CovenantCheck.FULFILS_NOT_IN_FREQUENCY;
            CovenantCheck c;
            bool includedInSet;
            foreach (DataRow dr in dt.Rows)
            {
                c = new CovenantCheck(DB, CodeLanguage, Convert.ToInt64(dr["IdCovenantCheck"]));

                includedInSet = dr["IncludeInSet"].ToString() == "Y";

                c.CalculateCheck(dataItemValues, busYearStart, dataEndDate);
                // The result of the check's save is passed on to MinusCheck.
                c.MinusCheck(c.Save(idUser));

                if (c.IncludeInCalculation == "Y" && includedInSet)
                {
                    if (FulfilsValue(c.Fulfils) > FulfilsValue(fulfils))
                        fulfils = c.Fulfils;
                    if (FulfilsValue(c.FulfilsInFrequency) > FulfilsValue(fulfilsInFrequency))
                        fulfilsInFrequency = c.FulfilsInFrequency;
                }
            }
            Fulfils = fulfils;
            FulfilsInFrequency = fulfilsInFrequency;
        }

        /// <summary>
        /// Severity ranking where a higher value is worse. NOT_IN_FREQUENCY ranks lowest at -1, so
        /// any real result replaces it. An unknown value ranks 100 and outranks all known ones.
        /// </summary>
        private int FulfilsValue(string result)
        {
            if (result == CovenantCheck.FULFILS_NOT_IN_FREQUENCY)
                return -1;
            else if (result == CovenantCheck.FULFILS_YES)
                return 0;
            else if (result == CovenantCheck.FULFILS_NOT_AVAILABLE)
                return 1;
            else if (result == CovenantCheck.FULFILS_NO)
                return 2;
            else if (result == CovenantCheck.FULFILS_CURRENCIES)
                return 3;
            else if (result == CovenantCheck.FULFILS_UNITS)
                return 4;
            else if (result == CovenantCheck.FULFILS_MATH_ERROR)
                return 5;
            else if (result == CovenantCheck.FULFILS_ITEMVALUE)
                return 6;
            else if (result == CovenantCheck.FULFILS_TEMPL_ERROR)
                return 50;
            else
                return 100;
        }

        /// <summary>
        /// covenantType filters ISINTERNAL the same way as in CovenantSet.GetCovenantInSets. Both
        /// the set entry and the covenant must be valid now.
        /// </summary>
        public DataTable GetCovenantChecks(int covenantType)
        {
            string sql = @"SELECT t.*, c.ISSTANDARD, i.NAME, i.INCLUDE as IncludeInSet,
							l.CODE AS CheckFrequencyCode,
							GetObjectName(t.IDOPERATOR, @CODELANGUAGE) AS Operator,
							sc.Code as ScaleCode
							FROM COVENANTCHECK t
							JOIN COVENANTINSET i ON i.IDCOVENANTINSET = t.IDCOVENANTINSET
							JOIN COVENANT c ON c.IDCOVENANT = i.IDCOVENANT
							LEFT JOIN LIST l ON l.IDLIST = i.IDCHECKFREQUENCY
							LEFT JOIN SCALE sc ON sc.idscale = i.idscale
							WHERE t.IDCOVENANTSETCHECK = @IDSET
							AND @NOW BETWEEN i.VALIDFROM AND i.VALIDTO
							AND @NOW BETWEEN c.VALIDFROM AND c.VALIDTO
							AND ISINTERNAL = nvl(@ISINTERNAL, ISINTERNAL)
							ORDER BY i.IDCOVENANTINSET";

            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddString("CODELANGUAGE", CodeLanguage);
            pars.AddLong("IDSET", ID);
            pars.AddDateTime("NOW", DateTime.Now);

            if (covenantType == 1)
                pars.AddString("ISINTERNAL", "N");
            else if (covenantType == 2)
                pars.AddString("ISINTERNAL", "Y");
            else
                pars.AddString("ISINTERNAL", DBNull.Value);

            return DB.GetDataTable(sql, pars);
        }

    }
}
