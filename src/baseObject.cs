using System;
using System.Data;
using System.Reflection;
using cz.belletix.db;
using cz.belletix.db.Mapping;

namespace cz.belletix.isor.BaseObjects
{
    /// <summary>
    /// Base of the business objects. Load and Save map the Column properties of the class to the
    /// row of its Table; names, states, log rows and relationships are kept outside that row.
    /// </summary>
    public abstract class baseObject
    {
        #region class columns
        protected bool mIsChanged;
        protected long mID;
        protected Exception mLastError;
        /// <summary>
        /// Table name of the record type, set by setMyEntity.
        /// </summary>
        protected string mEntity;
        private DBLib mDB;
        private string mCodeLanguage;
        private long? mIdPlace;
        #endregion


        #region constructor

        /// <summary>
        /// Construktor of a new object
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeLanguage">current language</param>
        protected baseObject(DBLib DBLib, string codeLanguage)
        {
            mDB = DBLib;
            mCodeLanguage = codeLanguage;
            setMyEntity();
        }

        /// <summary>
        /// Konstructor of an existing object; it is loaded through the derived Load.
        /// </summary>
        /// <param name="DBLib">Object for work with database</param>
        /// <param name="codeLanguage">current language</param>
        /// <param name="id0">identification of instance</param>
        protected baseObject(DBLib DBLib, string codeLanguage, long id0)
            : this(DBLib, codeLanguage)
        {
            Load(id0);
        }
        #endregion


        #region properties

        public DBLib DB
        {
            get { return mDB; }
        }

        public string CodeLanguage
        {
            get { return mCodeLanguage; }
        }

        public long ID
        {
            get { return mID; }
        }

        [Column]
        public long? IdPlace
        {
            get { return mIdPlace; }
            set { mIsChanged = mIsChanged || value != mIdPlace; mIdPlace = value; }
        }
        #endregion


        protected abstract void setMyEntity();

        /// <summary>
        /// Reads the row by its id into the Column properties; false when there is no such row.
        /// </summary>
        public virtual bool Load(long iD)
        {
            TableAttribute table = GetTable();
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("ID", iD);
            DataTable dt = DB.GetDataTable("SELECT * FROM " + table.Name + " WHERE " + table.IdColumn + " = @ID", pars);
            if (dt.Rows.Count != 1)
                return false;
            foreach (PropertyInfo p in GetColumns())
            {
                object value = dt.Rows[0][p.Name];
                p.SetValue(this, value == DBNull.Value ? null : value);
            }
            mID = iD;
            mIsChanged = false;
            return true;
        }

        /// <summary>
        /// Inserts a new object with an id from SEQ_ID, else updates its row; returns the id.
        /// Database errors are thrown to the derived Save.
        /// </summary>
        public virtual long Save(bool saveAlways, long iDUser)
        {
            TableAttribute table = GetTable();
            ParameterCollection pars = new ParameterCollection(DB);
            string columns = "", values = "", sets = "";
            foreach (PropertyInfo p in GetColumns())
            {
                pars.Add(p.Name, p.GetValue(this));
                columns += ", " + p.Name;
                values += ", @" + p.Name;
                sets += (sets.Length > 0 ? ", " : "") + p.Name + " = @" + p.Name;
            }
            if (mID > 0)
            {
                pars.AddLong("ID", mID);
                DB.ExecuteNonQuery("UPDATE " + table.Name + " SET " + sets + " WHERE " + table.IdColumn + " = @ID", pars);
            }
            else
            {
                DataTable dt = DB.GetDataTable("INSERT INTO " + table.Name + " (" + table.IdColumn + columns
                    + ") VALUES (nextval('SEQ_ID')" + values + ") RETURNING " + table.IdColumn, pars);
                mID = Convert.ToInt64(dt.Rows[0][0]);
            }
            return mID;
        }

        /// <summary>
        /// Save(false, iDUser) through the derived Save
        /// </summary>
        public long Save(long iDUser)
        {
            return Save(false, iDUser);
        }

        /// <summary>
        /// Throws, with mLastError inside, when a save result is negative (-1001: the save failed).
        /// </summary>
        public void MinusCheck(long result)
        {
            if (result < 0)
                throw new Exception("Save of " + mEntity + " failed (" + result + "): " + mLastError?.Message, mLastError);
        }

        public void SetLog(string text, long idUser, string note, long idObject)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("IDOBJECT", idObject);
            pars.AddString("ENTITY", mEntity);
            pars.AddString("LOGTEXT", text);
            pars.AddString("NOTE", note);
            pars.AddLong("IDUSER", idUser);
            pars.AddDateTime("LOGDATE", DateTime.Now);
            DB.ExecuteNonQuery(@"INSERT INTO OBJECTLOG (IDOBJECT, ENTITY, LOGTEXT, NOTE, IDUSER, LOGDATE)
                VALUES (@IDOBJECT, @ENTITY, @LOGTEXT, @NOTE, @IDUSER, @LOGDATE)", pars);
        }

        #region names and states

        /// <summary>
        /// Name of the object in CodeLanguage
        /// </summary>
        public string GetObjectName()
        {
            return GetObjectValue("SELECT GETOBJECTNAME(@ID, @LANGUAGE)");
        }

        public void SetName(string name, long idUser)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("ID", ID);
            pars.AddString("LANGUAGE", CodeLanguage);
            pars.AddString("NAME", name);
            pars.AddLong("IDUSER", idUser);
            DB.ExecuteNonQuery(@"INSERT INTO OBJECTNAME (IDOBJECT, CODELANGUAGE, NAME, IDUSER) VALUES (@ID, @LANGUAGE, @NAME, @IDUSER)
                ON CONFLICT (IDOBJECT, CODELANGUAGE) DO UPDATE SET NAME = EXCLUDED.NAME, IDUSER = EXCLUDED.IDUSER", pars);
        }

        /// <summary>
        /// Sets the state to the LIST row of the code
        /// </summary>
        public void SetState(string code)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("ID", ID);
            pars.AddString("CODE", code);
            DB.ExecuteNonQuery(@"INSERT INTO OBJECTSTATE (IDOBJECT, IDSTATE) VALUES (@ID, (SELECT IDLIST FROM LIST WHERE CODE = @CODE))
                ON CONFLICT (IDOBJECT) DO UPDATE SET IDSTATE = EXCLUDED.IDSTATE", pars);
        }

        public string GetObjectStateCode()
        {
            return GetObjectValue("SELECT GETOBJECTSTATECODE(@ID)");
        }

        public string GetObjectStateName()
        {
            return GetObjectValue("SELECT GETOBJECTSTATENAME(@ID, @LANGUAGE)");
        }

        private string GetObjectValue(string sql)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("ID", ID);
            pars.AddString("LANGUAGE", CodeLanguage);
            return DB.GetDataTable(sql, pars).Rows[0][0] as string;
        }
        #endregion

        /// <summary>
        /// The prefix and the next free number among the entity's codes with that prefix, padded to
        /// digits; e.g. FC/2026/12/000002 after FC/2026/12/000001.
        /// </summary>
        protected string GenNewObjectCode(string prefix, int digits)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddString("PREFIX", prefix);
            DataTable dt = DB.GetDataTable("SELECT CODE FROM " + mEntity + " WHERE STARTS_WITH(CODE, @PREFIX)", pars);
            long last = 0, number;
            foreach (DataRow dr in dt.Rows)
            {
                if (long.TryParse(dr["CODE"].ToString().Substring(prefix.Length), out number) && number > last)
                    last = number;
            }
            return prefix + (last + 1).ToString().PadLeft(digits, '0');
        }

        /// <summary>
        /// Writes a relationship valid from now with an open end: this object's id at position (0
        /// for ID0, 1 for ID1), idObject at the other, with the role type of the relationship type.
        /// </summary>
        public void SetIdToRelationship(int position, long idObject, string codeRoleType, string codeRelationshipType)
        {
            ParameterCollection pars = new ParameterCollection(DB);
            pars.AddLong("ID0", position == 0 ? ID : idObject);
            pars.AddLong("ID1", position == 0 ? idObject : ID);
            pars.AddString("ROLETYPE", codeRoleType);
            pars.AddString("RELATIONSHIPTYPE", codeRelationshipType);
            pars.AddDateTime("VALIDFROM", DateTime.Now);
            pars.AddDateTime("VALIDTO", DateTime.MaxValue.Date);
            DB.ExecuteNonQuery(@"INSERT INTO ID_RELATIONSHIPROLE (ID0, ID1, IDROLETYPE, VALIDFROM, VALIDTO)
                VALUES (@ID0, @ID1, (SELECT IDROLETYPE FROM ID_ROLETYPE WHERE CODE = @ROLETYPE AND RELATIONSHIPTYPE = @RELATIONSHIPTYPE), @VALIDFROM, @VALIDTO)", pars);
        }

        private TableAttribute GetTable()
        {
            return (TableAttribute)Attribute.GetCustomAttribute(GetType(), typeof(TableAttribute));
        }

        private PropertyInfo[] GetColumns()
        {
            return Array.FindAll(GetType().GetProperties(), p => p.IsDefined(typeof(ColumnAttribute), true));
        }
    }
}
