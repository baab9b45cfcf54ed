using System;

namespace cz.belletix.db.Mapping
{
    /// <summary>
    /// Table of a base object class and its id column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        private string mName;
        private string mIdColumn;

        public TableAttribute(string name, string idColumn)
        {
            mName = name;
            mIdColumn = idColumn;
        }

        public string Name
        {
            get { return mName; }
        }

        public string IdColumn
        {
            get { return mIdColumn; }
        }
    }

    /// <summary>
    /// Property stored in the column of the same name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
    }
}
