using cz.belletix.db;
using cz.belletix.db.Mapping;
using System;
using System.Data;

using cz.belletix.isor.BaseObjects;

namespace cz.belletix.isor.Covenants
{
    /// <summary>
    /// Persistent covenant set stored in COVENANTSET. Its state code and name are kept through the
    /// object state functions, not as columns, which is why StateCode and StateName carry no Column
    /// attribute.
    /// </summary>
    [Table("COVENANTSET","IDCOVENANTSET")]
    public class CovenantSet : baseObject
    {
        private string mCode;
        private string mName;
        private DateTime? mValidFrom;
        private DateTime? mValidTo;
        private string mStateCode;
        private string mStateName;
        private long mIdPartner;
        private string mEWS;
        private string mReview;
        private DateTime mBusinessYearStart;
        private long mIdFrequency;
        private long mAccountingInterval;
        private string mUltim;
        private long? mUltimAccountingInterval;
        private long? mIdSegment;
        private long mIdDataTemplate;
        private long mIdAM;


        public CovenantSet(DBLib DBLib, string codeLanguage) : base(DBLib, codeLanguage)
        {
        }
        public CovenantSet(DBLib DBLib, string codeLanguage, long id0) : base(DBLib, codeLanguage, id0)
        {
        }

        [Column]
        public string Code
        {
            get { return mCode; }
            set
            {
                mIsChanged = mIsChanged || value != mCode;
                mCode = value;
            }
        }
        [Column]
        public string Name
        {
            get { return mName; }
            set
            {
                mIsChanged = mIsChanged || value != this.mName;
                this.mName = value;
            }
        }
        [Column]
        public DateTime? ValidFrom
        {
            get { return mValidFrom; }
            set
            {
                mIsChanged = mIsChanged || value != mValidFrom;
                mValidFrom = value;
            }
        }
        [Column]
        public DateTime? ValidTo
        {
            get { return mValidTo; }
            set
            {
                mIsChanged = mIsChanged || value != mValidTo;
                mValidTo = value;
            }
        }
		/// <summary>
		/// Not a mapped column. Load fills it from the object state, and Save writes it back
		/// through SetState after the row is saved.
		/// </summary>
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
        [Column]
        public long IdPartner
        {
            get { return mIdPartner; }
            set
            {
                mIsChanged = mIsChanged || value != mIdPartner;
                mIdPartner = value;
            }
        }
        [Column]
        public string EWS
        {
            get { return mEWS; }
            set
            {
                mIsChanged = mIsChanged || value != mEWS;
                mEWS = value;
            }
        }
        [Column]
        public string Review
        {
            get { return mReview; }
            set
            {
                mIsChanged = mIsChanged || value != mReview;
                mReview = value;
            }
        }
        [Column]
        public DateTime BusinessYearStart
        {
            get { return mBusinessYearStart; }
            set
            {
                mIsChanged = mIsChanged || value != mBusinessYearStart;
                mBusinessYearStart = value;
            }
        }
        [Column]
        public long IdFrequency
        {
            get { return mIdFrequency; }
            set
            {
                mIsChanged = mIsChanged || value != mIdFrequency;
                mIdFrequency = value;
            }
        }
        [Column]
        public long AccountingInterval
        {
            get { return mAccountingInterval; }
            set
            {
                mIsChanged = mIsChanged || value != mAccountingInterval;
                mAccountingInterval = value;
            }
        }
        [Column]
        public string Ultim
        {
            get { return mUltim; }
            set
            {
                mIsChanged = mIsChanged || value != mUltim;
                mUltim = value;
            }
        }
        [Column]
        public long? UltimAccountingInterval
        {
            get { return mUltimAccountingInterval; }
            set
            {
                mIsChanged = mIsChanged || value != mUltimAccountingInterval;
                mUltimAccountingInterval = value;
            }
        }
        [Column]
        public long? IdSegment
        {
            get { return mIdSegment; }
            set
            {
                mIsChanged = mIsChanged || value != mIdSegment;
                mIdSegment = value;
            }
        }
        [Column]
        public long IdDataTemplate
        {
            get { return mIdDataTemplate; }
            set
            {
                mIsChanged = mIsChanged || value != mIdDataTemplate;
                mIdDataTemplate = value;
            }
        }
        [Column]
        public long IdAM
        {
            get { return mIdAM; }
            set
            {
                mIsChanged = mIsChanged || value != mIdAM;
                mIdAM = value;
            }
        }


        /// <summary>
        /// idPartners is a comma-separated list. Every part that does not parse as a long is
        /// dropped, so only digits reach the IN list built into the SQL. For example, "12, x,7"
        /// becomes "12,7".
        /// </summary>
        public static DataTable GetCovenantSets(DBLib DBLib, string idPartners, string codeLanguage, bool includeNonvalid, bool includeCanceled)
        {
            string safeIds = "";
            foreach (string part in (idPartners ?? "").Split(','))
            {
                long idValue;
                if (long.TryParse(part.Trim(), out idValue))
                    safeIds += (safeIds.Length > 0 ? "," : "") + idValue.ToString();
            }
            // With no valid id the result is "IN (NULL)", which matches no row. This gives an
            // empty table instead of a syntax error from "IN ()".
            if (safeIds.Length == 0)
                safeIds = "NULL";

            string sql = @"SELECT t.*,
							GetObjectStateName(t.IDCOVENANTSET, @CodeLanguage) AS STATE,
							GetObjectStateCode(t.IDCOVENANTSET) AS STATECODE,
							NULL as PARTNER,
							NULL as HASPARTNERSUCCESOR,
							NULL as ISPARTNEROBSOLETE
							FROM COVENANTSET t
							WHERE t.IdPartner IN (" + safeIds + ")";

            ParameterCollection pars = new ParameterCollection(DBLib);
            pars.AddString("CodeLanguage", codeLanguage);

            // When non-valid sets are excluded, a set with either bound missing still counts as
            // valid. Only sets with both bounds set are checked against today's date.
            if (!includeNonvalid)
            {
                sql += @" AND (t.VALIDFROM IS NULL OR t.VALIDTO IS NULL OR
							(TRUNC(@NOW) BETWEEN t.VALIDFROM AND t.VALIDTO))";

                pars.AddDateTime("NOW", DateTime.Now);
            }

            if (!includeCanceled)
                sql += @" AND GetObjectStateCode(t.IDCOVENANTSET) <> 'CANCELED'";

            // Newest validity first, then by code descending within the same start date.
            sql += @" ORDER BY t.VALIDFROM DESC, t.CODE DESC";

            return DBLib.GetDataTable(sql, pars);
        }

        /// <summary>
        /// Returns only FINISHED sets of the partner whose validity contains the date. A set with a
        /// null bound is never returned, because BETWEEN with NULL is not true.
        /// </summary>
        public static DataTable GetCovenantSetsForDate(DBLib DBLib, long idPartner, string codeLanguage, DateTime date)
        {
            string sql = @"SELECT t.*, GetObjectStateName(t.IDCOVENANTSET, @CodeLanguage) AS STATE,
								  GetObjectStateCode(t.IDCOVENANTSET) AS STATECODE
							FROM COVENANTSET t
							WHERE t.IdPartner = @IdPartner
                              AND GetObjectStateCode(t.IDCOVENANTSET) = 'FINISHED'
							  AND TRUNC(@VALIDDATE) BETWEEN t.VALIDFROM AND t.VALIDTO";

            ParameterCollection pars = new ParameterCollection(DBLib);
            pars.AddString("CodeLanguage", codeLanguage);
            pars.AddLong("IdPartner", idPartner);
            pars.AddDateTime("VALIDDATE", date);

            return DBLib.GetDataTable(sql, pars);
        }
        /// <summary>
        /// Finds other FINISHED sets of the same partner that start within this set's own validity
        /// range. This set itself is excluded by its ID.
        /// </summary>
        public DataTable GetCovenantSetsInDates()
        {
            string sql = @"SELECT t.*
							FROM COVENANTSET t
							WHERE t.IdPartner = @IdPartner
							  AND t.VALIDFROM BETWEEN TRUNC(@DATEFROM) AND TRUNC(@DATETO)
							  AND t.IdCovenantSet <> @ID
							  AND GetObjectStateCode(t.IdCovenantSet) = 'FINISHED'
							";
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("IdPartner", IdPartner);
            pars.AddLong("ID", ID);
            pars.AddDateTime("DATEFROM", ValidFrom);
            pars.AddDateTime("DATETO", ValidTo);

            return DB.GetDataTable(sql, pars);
        }

        /// <summary>
        /// Returns -1 when no set or more than one set has the code.
        /// </summary>
        public static long GetIdCovenantSetByCode(DBLib DBLib, string codeCovenantSet)
        {
            string sql = @"SELECT IDCOVENANTSET
						   FROM COVENANTSET t WHERE t.CODE = @CODE";

            ParameterCollection pars = new ParameterCollection(DBLib);
            pars.AddString("CODE", codeCovenantSet);

            DataTable dt = DBLib.GetDataTable(sql, pars);

            if (dt.Rows.Count == 1)
            {
                return Convert.ToInt64(dt.Rows[0]["IDCOVENANTSET"]);
            }
            else
                return -1;
        }
		
        /// <summary>
        /// The set ends one second before now, so a date comparison against the current moment
        /// already treats it as ended.
        /// </summary>
        public long EndCovenantSet(long idUser)
        {
            ValidTo = DateTime.Now.AddSeconds(-1);
            return Save(idUser);
        }

        #region Override Functions
        protected override void setMyEntity()
        {
            mEntity = "COVENANTSET";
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
		/// Nothing is written and 0 is returned when there is no change and saveAlways is false. On
		/// failure the transaction this call opened is rolled back, the exception is kept in
		/// mLastError, and -1001 is returned.
		/// </summary>
		public override long Save(bool saveAlways, long iDUser)
		{
			if(!mIsChanged && !saveAlways)
				return 0;
            // started is true only when this call opened the transaction. A caller's outer
            // transaction is then left for the caller to commit.
            bool started = DB.BeginTransaction();
 			try
			{
				// An empty code is generated as "FC/<year>/<two-digit month>/" with a 6-place
				// suffix. For March 2024 the prefix is "FC/2024/03/".
				if (String.IsNullOrEmpty(this.Code))
				{
					DateTime now = DateTime.Now;
					string month = now.Month < 10 ? "0" + now.Month.ToString() : now.Month.ToString();
					string prefix = "FC/" + now.Year.ToString() + "/" + month + "/";
					Code = GenNewObjectCode(prefix, 6);

				}
				mID = base.Save(saveAlways, iDUser);
				if (mID > 0)
				{
					// The state can only be stored once the row has an id.
					SetState(StateCode);
				}					
				if(started) DB.CommitTransaction();
				mIsChanged = false;
				SetLog("Uložení CovenantSet",iDUser,"",ID);
				return ID;
			}
			catch (Exception e)
			{
				try
				{
					if(started) DB.RollbackTransaction();
				}
				catch { }
				mLastError = e;
				return -1001;
			}
		}
        #endregion

        /// <summary>
        /// Returns the check rows stored for this set.
        /// </summary>
        public DataTable GetCovenantSetChecks()
        {

            string sql = @"SELECT t.* FROM COVENANTSETCHECK t
							WHERE t.IDCOVENANTSET = @IDSET";

            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("IDSET", ID);

            return DB.GetDataTable(sql, pars);

        }

        /// <summary>
        /// covenantType 1 limits the result to non-internal covenants and 2 to internal ones. Any
        /// other value passes NULL, so nvl keeps every row. Only covenant entries valid at the
        /// current moment are returned.
        /// </summary>
        public DataTable GetCovenantInSets(int covenantType)
        {

            string sql = @"SELECT i.*,
							GetObjectName(i.IDCHECKFREQUENCY, @CODELANGUAGE) AS CHECKFREQUENCYNAME,
							l.CODE AS CHECKFREQUENCYCODE, c.ISSTANDARD,
							GetObjectName(i.IDOPERATOR, @CODELANGUAGE) AS Operator,
							GetObjectName(i.IDUNIT, @CODELANGUAGE) AS Unit,
                            c.EXPRESSION
							FROM COVENANTINSET i
							JOIN COVENANT c ON c.IDCOVENANT = i.IDCOVENANT
							LEFT JOIN LIST l ON l.idlist = i.idcheckfrequency
							WHERE i.IDCOVENANTSET = @IDSET
							AND @NOW BETWEEN i.VALIDFROM AND i.VALIDTO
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

        /// <summary>
        /// Same as GetCovenantInSets, but limited to covenants whose expression contains
        /// expressionMask. A null mask becomes empty, which matches every non-null expression.
        /// </summary>
        public DataTable GetCovenantInSetsWithMask(int covenantType, string expressionMask)
        {

            string sql = @"SELECT i.*,
							GetObjectName(i.IDCHECKFREQUENCY, @CODELANGUAGE) AS CHECKFREQUENCYNAME,
							l.CODE AS CHECKFREQUENCYCODE, c.ISSTANDARD,
							GetObjectName(i.IDOPERATOR, @CODELANGUAGE) AS Operator,
							GetObjectName(i.IDUNIT, @CODELANGUAGE) AS Unit,
                            c.EXPRESSION
							FROM COVENANTINSET i
							JOIN COVENANT c ON c.IDCOVENANT = i.IDCOVENANT
							LEFT JOIN LIST l ON l.idlist = i.idcheckfrequency
							WHERE i.IDCOVENANTSET = @IDSET
							AND @NOW BETWEEN i.VALIDFROM AND i.VALIDTO
							AND ISINTERNAL = nvl(@ISINTERNAL, ISINTERNAL)
                            AND c.EXPRESSION LIKE('%' || @EXPRESSIONMASK || '%')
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

            pars.AddString("EXPRESSIONMASK", expressionMask ?? string.Empty);

            return DB.GetDataTable(sql, pars);

        }

        /// <summary>
        /// ValidFrom must be set, because the cast throws on null and the catch turns that into
        /// -1001. Other FINISHED sets of the partner that are valid on this set's start date are
        /// closed the day before it, so the sets do not overlap.
        /// </summary>
        public long Finish(long iDUser)
		{
            bool started = DB.BeginTransaction();
			try
			{
				DataTable dt = GetCovenantSetsForDate(DB, IdPartner, CodeLanguage, (DateTime)ValidFrom);
				long id;
				CovenantSet c;
				foreach (DataRow dr in dt.Rows)
				{
					id = Convert.ToInt64(dr["IdCovenantSet"]);
					if (id != ID && dr["StateCode"].ToString() == "FINISHED")
					{
						c = new CovenantSet(DB,CodeLanguage,id);
						c.ValidTo = ((DateTime)ValidFrom).AddDays(-1);
						c.MinusCheck(c.Save(iDUser));
					}
				}

				// Assigning the state marks the object changed, so the Save below writes and
				// stores the FINISHED state.
				StateCode = "FINISHED";

				MinusCheck(Save(iDUser));
				if(started) DB.CommitTransaction();
				mIsChanged = false;
				SetLog("Dokončení CovenantSet",iDUser,"",ID);
				return ID;
			}
			catch(Exception e)
			{
				try
				{
					if(started) DB.RollbackTransaction();
				}
				catch{}
				mLastError = e;
				return -1001;
			}
        }

        /// <summary>
        /// Creates a new INPROCESS version with no validity and a fresh code, then links it to this
        /// set as NEW_VERSION. The currently valid covenant entries are copied to it. Returns the
        /// new id, or -1001 with mLastError set.
        /// </summary>
        public long Clone(long idUser, long idPartnerSuccessor)
		{
            bool started = DB.BeginTransaction();
			try
			{
				CovenantSet newSet = new CovenantSet(DB,CodeLanguage);
				newSet.IdPlace = IdPlace;
				newSet.AccountingInterval = AccountingInterval;
				newSet.BusinessYearStart = BusinessYearStart;
				// An empty code makes Save generate a new one.
				newSet.Code = string.Empty;
				newSet.EWS = EWS;
				newSet.IdAM = IdAM;
				newSet.IdDataTemplate = IdDataTemplate;
				newSet.IdFrequency = IdFrequency;
				newSet.IdPartner = IdPartner;
				newSet.IdSegment = IdSegment;
				newSet.Name = Name;
				newSet.Review = Review;
				newSet.StateCode = "INPROCESS";
				newSet.Ultim = Ultim;
				newSet.UltimAccountingInterval = UltimAccountingInterval;
				newSet.ValidFrom = null;
				newSet.ValidTo = null;

				long savedId = newSet.Save(idUser);
				if (savedId <= 0)
				{
					throw new Exception("CovenantSet save failed.");
				}

				SetIdToRelationship(0, savedId, "NEW_VERSION", "VERSIONING");
			
                DataTable dt = GetCovenantInSets(0);
                long id;
				CovenantInSet source;
				CovenantInSet copy;
				foreach (DataRow dr in dt.Rows)
				{
                    id = Convert.ToInt64(dr["IdCovenantInSet"]);
					source = new CovenantInSet(DB,CodeLanguage,id);
					copy = new CovenantInSet(DB,CodeLanguage);
					copy.BoundaryValue = source.BoundaryValue;
					copy.Description = source.Description;
					copy.CheckDate = source.CheckDate;
					copy.IdCovenant = source.IdCovenant;
					copy.IdCovenantSet = newSet.ID;
					copy.IdCurrency = source.IdCurrency;
					copy.IdCheckFrequency = source.IdCheckFrequency;
					copy.IdOperator = source.IdOperator;
                    copy.IdPlace = IdPlace;
					copy.IdScale = source.IdScale;
					copy.IdUnit = source.IdUnit;
					copy.Name = source.Name;
					copy.Note = source.Note;
					// Copied entries become valid from now and keep their original end.
					copy.ValidFrom = DateTime.Now;
					copy.ValidTo = source.ValidTo;
					copy.IncludeBool = source.IncludeBool;
					copy.IsInternalBool = source.IsInternalBool;
					savedId = copy.Save(idUser);
					if (savedId <= 0)
					{
						throw new Exception("CovenantInSet save failed.");
					}
				}

                // The partner fusion procedure runs on the new set only when a successor partner
                // is given.
                if (idPartnerSuccessor > 0)
                {
                    ParameterCollection pars = new ParameterCollection(DB);
                    pars.AddLong("aIdCovenantSet", newSet.ID);
                    pars.AddLong("aIdPartner", newSet.IdPartner);
                    pars.AddLong("aIdSuccessor", idPartnerSuccessor);

                    DB.ExecuteProcedure("PAC_PARTNER_FUSION.FusionByCovenantSet", pars);

                    if(started) DB.CommitTransaction();
                }
            
				if(started) DB.CommitTransaction();		
				return newSet.ID;
			}
			catch(Exception e)
			{
				try
				{
					if(started) DB.RollbackTransaction();
				}
				catch{}
				mLastError = e;
				return -1001;
			}
		}

    }
}
