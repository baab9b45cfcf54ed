/*
 * Represents a covenant record mapped to the COVENANT table and provides static queries that
 * return covenants as DataTables. Results can be all rows, only rows valid at the current moment,
 * rows linked to a segment through a COVENANT_SEGMENT relationship, or those further filtered by
 * an accounting flag or a template. Every mapped property setter updates the inherited change
 * flag, which Save checks before writing inside a transaction. EndCovenant moves ValidTo to just
 * before now and saves, after which the validity filters in these queries no longer return the
 * row.
 */
using cz.belletix.db;
using cz.belletix.db.Mapping;
using cz.belletix.isor.BaseObjects;
using System;
using System.Data;

namespace cz.belletix.isor.Covenants
{
    #region class Covenant

    [TableAttribute("COVENANT", "IDCOVENANT")]
    public class Covenant : baseObject
    {
        #region Constructors

        /// <summary>
        /// Empty constructor (new instance of the object)
        /// </summary>
        public Covenant(DBLib DBLib, string codeLanguage) : base(DBLib, codeLanguage)
        {
        }

        /// <summary>
        /// Constructor - load existing object
        /// </summary>
        public Covenant(DBLib DBLib, string codeLanguage, Int64 id0) : base(DBLib, codeLanguage, id0)
        {
        }

        #endregion Constructors

        #region Properties

        private String mCode;

        [ColumnAttribute()]
        public String Code
        {
            get { return mCode; }
            // The change flag is set only when the new value differs from the stored one. The OR
            // keeps it set once any property has changed, so assigning the old value back does not
            // clear it. Every other mapped setter here follows the same rule.
            set { mIsChanged = mIsChanged || value != mCode; mCode = value; }
        }

        private String mName;

        [ColumnAttribute()]
        public String Name
        {
            get { return mName; }
            set { mIsChanged = mIsChanged || value != mName; mName = value; }
        }

        private DateTime mValidFrom;

        [ColumnAttribute()]
        public DateTime ValidFrom
        {
            get { return mValidFrom; }
            set { mIsChanged = mIsChanged || value != mValidFrom; mValidFrom = value; }
        }

        private DateTime mValidTo;

        [ColumnAttribute()]
        public DateTime ValidTo
        {
            get { return mValidTo; }
            set { mIsChanged = mIsChanged || value != mValidTo; mValidTo = value; }
        }

        private Int64? mIdUnit;

        [ColumnAttribute()]
        public Int64? IdUnit
        {
            get { return mIdUnit; }
            set { mIsChanged = mIsChanged || value != mIdUnit; mIdUnit = value; }
        }

        private String mIsStandard;

        [ColumnAttribute()]
        public String IsStandard
        {
            get { return mIsStandard; }
            set { mIsChanged = mIsChanged || value != mIsStandard; mIsStandard = value; }
        }

        /// <summary>
        /// Not mapped property to DB.
        /// Is derived from IsStandard property.
        /// </summary>
        public bool IsStandardBool
        {
            // Reads true only for exactly "Y"; null, "N" or any other text reads false. The setter
            // writes through IsStandard, so the change flag is updated exactly as for the mapped
            // column.
            get { return IsStandard == "Y"; }
            set { IsStandard = value ? "Y" : "N"; }
        }

        private String mDescription;

        [ColumnAttribute()]
        public String Description
        {
            get { return mDescription; }
            set { mIsChanged = mIsChanged || value != mDescription; mDescription = value; }
        }

        private String mExpression;

        [ColumnAttribute()]
        public String Expression
        {
            get { return mExpression; }
            set { mIsChanged = mIsChanged || value != mExpression; mExpression = value; }
        }

        #endregion Properties

        #region Static methods

        /// <summary>
        /// Returns every COVENANT row, or, with includeNonvalid false, only the rows whose validity
        /// range contains the current time, with both bounds inclusive as BETWEEN is.
        /// </summary>
        public static DataTable GetCovenants(DBLib DBLib, string codeLanguage, bool includeNonvalid)
        {
            string query = "SELECT t.* FROM COVENANT t";
            ParameterCollection pc = new ParameterCollection(DBLib);
            pc.AddString("LANGUAGE", codeLanguage);

            if (!includeNonvalid)
            {
                // The clause is appended only in this branch, so NOW is bound only when the query
                // actually uses it.
                query += " WHERE @NOW BETWEEN t.VALIDFROM AND t.VALIDTO";
                pc.AddDateTime("NOW", DateTime.Now);
            }

            return DBLib.GetDataTable(query, pc);
        }

        public static DataTable GetCovenantsForSegment(DBLib DBLib, long idSegment)
        {
            // A covenant belongs to a segment through a relationship row whose id0 is the
            // covenant, id1 is the segment and role type code is COVENANT_SEGMENT, and both that
            // link and the covenant must be valid now. DECODE gives code OTHER the key 1 and every
            // other code 0, so OTHER sorts after the rest, which are ordered by name.
            string query = @"SELECT t.* FROM COVENANT t
							JOIN id_relationshiprole r ON r.id0 = t.idcovenant
							JOIN id_roletype rt ON rt.idroletype = r.idroletype
							WHERE @NOW BETWEEN r.validfrom AND r.validto
							AND @NOW BETWEEN t.validfrom AND t.validto
							AND rt.code='COVENANT_SEGMENT'
							AND r.id1 = @IdSegment
							ORDER BY DECODE(t.code, 'OTHER', 1, 0), t.name";
            ParameterCollection pc = new ParameterCollection(DBLib);
            pc.AddLong("IDSEGMENT", idSegment);
            pc.AddDateTime("NOW", DateTime.Now);

            return DBLib.GetDataTable(query, pc);
        }

        public static DataTable GetCovenantsForSegmentAndAcc(DBLib DBLib, long idSegment, bool DoubleEntryAcc)
        {
            string query = @"SELECT t.* FROM COVENANT t
							JOIN id_relationshiprole r ON r.id0 = t.idcovenant
							JOIN id_roletype rt ON rt.idroletype = r.idroletype
							WHERE @NOW BETWEEN r.validfrom AND r.validto
							AND @NOW BETWEEN t.validfrom AND t.validto
							AND rt.code='COVENANT_SEGMENT'
							AND r.id1 = @IdSegment
                            AND t.DoubleEntryAcc = @DOUBLEENTRYACCOUNTING
							ORDER BY DECODE(t.code, 'OTHER', 1, 0), t.name";
            ParameterCollection pc = new ParameterCollection(DBLib);
            pc.AddLong("IDSEGMENT", idSegment);
            pc.AddDateTime("NOW", DateTime.Now);
            // The boolean becomes Y or N and is compared with the DoubleEntryAcc column, so only
            // covenants with the matching flag are returned.
            pc.AddString("DOUBLEENTRYACCOUNTING", DoubleEntryAcc ? 'Y' : 'N');

            return DBLib.GetDataTable(query, pc);
        }

        public static DataTable GetCovenantsForSegmentAndTemplate(DBLib DBLib, long idSegment, long idTemplate)
        {
            // Uses the same segment filter plus a template match. Here both OTHER and 2016_OTHER
            // get key 1 and sort after the remaining covenants.
            string query = @"SELECT t.* FROM COVENANT t
							JOIN id_relationshiprole r ON r.id0 = t.idcovenant
							JOIN id_roletype rt ON rt.idroletype = r.idroletype
							WHERE @NOW BETWEEN r.validfrom AND r.validto
							AND @NOW BETWEEN t.validfrom AND t.validto
							AND rt.code='COVENANT_SEGMENT'
							AND r.id1 = @IdSegment
                            AND t.IdTemplate = @IdTemplate
							ORDER BY DECODE(t.code, 'OTHER', 1, '2016_OTHER', 1, 0), t.name";
            ParameterCollection pc = new ParameterCollection(DBLib);
            pc.AddLong("IDTEMPLATE", idTemplate);
            pc.AddLong("IDSEGMENT", idSegment);
            pc.AddDateTime("NOW", DateTime.Now);

            return DBLib.GetDataTable(query, pc);
        }

        public static long GetIdCovenantByCode(DBLib DBLib, string codeCovenant)
        {
            string query = @"SELECT IDCOVENANT
                           FROM COVENANT t WHERE t.CODE = @CODE";

            ParameterCollection pc = new ParameterCollection(DBLib);
            pc.AddString("CODE", codeCovenant);

            DataTable dt = DBLib.GetDataTable(query, pc);

            // An id is returned only for exactly one matching row. No match, or several rows with
            // the same code, both give -1.
            if (dt.Rows.Count == 1)
            {
                return Convert.ToInt64(dt.Rows[0]["IDCOVENANT"]);
            }
            else
            {
                return -1;
            }
        }

        #endregion Static methods

        #region Methods

        public long EndCovenant(long idUser)
        {
            // Setting ValidTo one second before now (10:00:00 gives 09:59:59) keeps the row out of
            // every query that requires @NOW BETWEEN validfrom AND validto, without deleting it.
            this.ValidTo = DateTime.Now.AddSeconds(-1);
            return base.Save(idUser);
        }

        /// <summary>
        /// Odchytka na dotaz pro vybrani dat z DB
        /// </summary>
        protected override void setMyEntity()
        {
            mEntity = "COVENANT";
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
            // Nothing is written when no property changed and saveAlways is false. The 0 returned
            // then means skipped, as opposed to the id on success and -1001 on failure.
            if (!mIsChanged && !saveAlways) return 0;

            // The commit and rollback below are done only when BeginTransaction returned true.
            bool locBeginTransaction = DB.BeginTransaction();

            try
            {
                mID = base.Save(saveAlways, iDUser);

                if (locBeginTransaction) { DB.CommitTransaction(); }

                // The change flag is cleared only after the base save and the commit succeed, so a
                // failed save leaves the object still marked as changed.
                mIsChanged = false;
                SetLog("Uložení Covenant", iDUser, "", ID);
                return ID;
            }
            catch (Exception e)
            {
                // A failing rollback is swallowed so that the original exception is the one kept
                // in mLastError, where the caller can read it after the -1001 return.
                try { if (locBeginTransaction) { DB.RollbackTransaction(); } } catch { }
                mLastError = e; return -1001;
            }
        }

        #endregion Methods
    }

    #endregion class Covenant
}
