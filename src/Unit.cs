using System;
using cz.belletix.isor.BaseObjects;
using cz.belletix.db;
using System.Data;

namespace cz.belletix.isor.Covenants
{
    /// <summary>
    /// class for work with Units
    /// </summary>
    [cz.belletix.db.Mapping.Table("UNIT", "IDUNIT")]
    public class Unit : baseObject
    {
        #region class columns
        /// <summary>
        /// Column fields are mapped through the Column attributes on the properties; Name has no
        /// attribute and is stored as a localized object name instead.
        /// </summary>
        private string mCode;
        private string mName;
        private DateTime mValidFrom;
        private DateTime mValidTo;
        #endregion


        #region constructor

        /// <summary>
        /// Construktor
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeLanguage">current language</param>
        public Unit(DBLib DBLib, string codeLanguage)
            : base(DBLib, codeLanguage)
        {
        }


        /// <summary>
        /// Konstructor
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeLanguage">current language</param>
        /// <param name="id0">identification of instance</param>
        public Unit(DBLib DBLib, string codeLanguage, long id0)
            : base(DBLib, codeLanguage, id0)
        {
        }
        #endregion


        #region properties

        [cz.belletix.db.Mapping.Column()]
        public string Code
        {
            get { return mCode; }
            // The change flag is sticky: once set, it stays true until a successful Save clears
            // it, even if a value is set back to the original.
            set { mIsChanged = mIsChanged || value != mCode; mCode = value; }
        }


        /// <summary>
        /// Not a mapped column; Load fills it from GetObjectName and Save writes it with SetName,
        /// so it lives outside the UNIT row.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set { mIsChanged = mIsChanged || value != mName; mName = value; }
        }


        [cz.belletix.db.Mapping.Column()]
        public DateTime ValidFrom
        {
            get { return mValidFrom; }
            set { mIsChanged = mIsChanged || value != mValidFrom; mValidFrom = value; }
        }

        [cz.belletix.db.Mapping.Column()]
        public DateTime ValidTo
        {
            get { return mValidTo; }
            set { mIsChanged = mIsChanged || value != mValidTo; mValidTo = value; }
        }
        #endregion


        #region static functions
        /// <summary>
        /// Returns DataTable. It contains all told units in actual language
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeLanguage">current language</param>
        /// <param name="includeNonvalid">When true returns all units, else only valid</param>
        /// <returns>DataTable</returns>
        public static DataTable GetUnits(DBLib DBLib, string codeLanguage, bool includeNonvalid)
        {
            // NAME is resolved per language by GETOBJECTNAME, so the same unit yields different
            // names for different codeLanguage values.
            string CommandText = @"SELECT t.*, GETOBJECTNAME(t.IDUNIT, @LANGUAGE) NAME
                        FROM UNIT t";

            ParameterCollection prms = new ParameterCollection(DBLib);
            prms.AddString("LANGUAGE", codeLanguage);
            if (includeNonvalid == false)
            {
                // BETWEEN is inclusive at both ends, so a unit whose ValidTo equals the current
                // time is still returned.
                CommandText = CommandText + " WHERE @NOW BETWEEN t.VALIDFROM AND t.VALIDTO";
                // Uses the application server clock, not the database clock, so validity depends
                // on the server's local time.
                prms.AddDateTime("NOW", DateTime.Now);
            }
            return DBLib.GetDataTable(CommandText, prms);
        }

        /// <summary>
        /// Returns IdUnit or -1 of non exist
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeUnit">Code of unit</param>
        /// <returns>IdUnit or -1 of non exist</returns>
        public static long GetIdUnitByCode(DBLib DBLib, string codeUnit)
        {
            string CommandText = @"SELECT IDUNIT
                           FROM UNIT t WHERE t.CODE = @CODE";

            ParameterCollection prms = new ParameterCollection(DBLib);
            prms.AddString("CODE", codeUnit);

            DataTable dtUnits = DBLib.GetDataTable(CommandText, prms);
            // Zero rows and more than one row both give -1, so a duplicated code is reported the
            // same as a missing one.
            if (dtUnits.Rows.Count == 1)
                return Convert.ToInt64(dtUnits.Rows[0]["IDUNIT"]);
            else
                return -1;
        }
        #endregion


        /// <summary>
        /// End actual instance with validto 1 second less than current time
        /// </summary>
        /// <param name="idUser">identification of user</param>
        /// <returns></returns>
        public long EndUnit(long idUser)
        {
            // Setting ValidTo one second in the past makes the inclusive validity filter in
            // GetUnits drop this unit at once; e.g. ending at 10:00:00 stores 09:59:59.
            ValidTo = DateTime.Now.AddSeconds(-1);
            return Save(idUser);
        }


        /// <summary>
        /// setMyEntity()
        /// </summary>
        protected override void setMyEntity()
        {
            // Entity name used by the base class for this record type; it must match the table in
            // the Table attribute.
            mEntity = "UNIT";
        }
            /// <summary>
            /// Load
            /// </summary>
            /// <param name="iD"></param>
            /// <returns></returns>
        public override bool Load(long iD)
        {
            bool ret = base.Load(iD);
            if (ret)
            {
                // Assigned to the field, not the property, so loading does not mark the object as
                // changed.
                mName = GetObjectName();
            }
            return ret;
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="saveAlways"></param>
        /// <param name="iDUser"></param>
        /// <returns></returns>
        public override long Save(bool saveAlways, long iDUser)
        {
            // Returns 0, not an ID, when nothing changed and saving is not forced; callers must
            // not treat 0 as a new record.
            if (!mIsChanged && !saveAlways)
                return 0;

            // BeginTransaction reports whether this call opened the transaction; only then is it
            // committed here, so an outer caller's transaction stays open.
            bool transaction = DB.BeginTransaction();
            try
            {
                // save base object
                mID = base.Save(saveAlways, iDUser);

                // The name is written only after the row has a positive ID, because it is keyed by
                // that ID.
                if (mID > 0)
                {
                    SetName(Name, iDUser);
                }
                if (transaction)
                    DB.CommitTransaction();
                mIsChanged = false;
                // The log entry is written after the commit, outside the transaction.
                SetLog("Uložení Unit", iDUser, "", ID);

                return ID;
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback errors are swallowed so the original exception is the one kept in
                    // mLastError.
                    if (transaction)
                        DB.RollbackTransaction();
                }
                catch { }
                mLastError = ex;
                // -1001 signals failure; details are in mLastError, not thrown.
                return -1001;
            }
        }
    }
}
