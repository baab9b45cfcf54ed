/*
 * Maps one LIST row, keyed by IDLIST, through the reflection-based Load and Save of baseObject,
 * which read and write Code in the column of the same name.
 */
using cz.belletix.db;
using cz.belletix.db.Mapping;

namespace cz.belletix.isor.BaseObjects
{
    /// <summary>
    /// Row of the code list LIST: operators, check frequencies and states.
    /// </summary>
    [Table("LIST", "IDLIST")]
    public class baseList : baseObject
    {
        private string mCode;

        public baseList(DBLib DBLib, string codeLanguage, long id0)
            : base(DBLib, codeLanguage, id0)
        {
        }

        [Column]
        public string Code
        {
            get { return mCode; }
            // Once set, mIsChanged stays true until Load clears it after filling every Column
            // property.
            set { mIsChanged = mIsChanged || value != mCode; mCode = value; }
        }

        protected override void setMyEntity()
        {
            mEntity = "LIST";
        }
    }
}
