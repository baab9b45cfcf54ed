using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace cz.belletix.db
{
    /// <summary>
    /// Object for work with database: one PostgreSQL connection and at most one open transaction,
    /// in which every command runs.
    /// </summary>
    public class DBLib
    {
        private NpgsqlConnection mConnection;
        private NpgsqlTransaction mTransaction;

        /// <summary>
        /// Konstructor
        /// </summary>
        /// <param name="connectionString">Npgsql connection string</param>
        public DBLib(string connectionString)
        {
            mConnection = new NpgsqlConnection(connectionString);
            mConnection.Open();
        }

        /// <summary>
        /// Returns the rows of the query; the parameters are bound by name, case-insensitively.
        /// </summary>
        public DataTable GetDataTable(string sql, ParameterCollection pars)
        {
            DataTable dt = new DataTable();
            Run(() => new NpgsqlDataAdapter(CreateCommand(sql, pars)).Fill(dt));
            return dt;
        }

        /// <summary>
        /// Runs a statement that returns no rows and returns the count of rows it touched.
        /// </summary>
        public int ExecuteNonQuery(string sql, ParameterCollection pars)
        {
            return Run(() => CreateCommand(sql, pars).ExecuteNonQuery());
        }

        /// <summary>
        /// Calls the stored procedure with the parameters in the order they were added.
        /// </summary>
        public void ExecuteProcedure(string name, ParameterCollection pars)
        {
            List<string> args = new List<string>();
            foreach (NpgsqlParameter p in pars.Parameters)
                args.Add("@" + p.ParameterName);
            ExecuteNonQuery("CALL " + name + "(" + string.Join(", ", args) + ")", pars);
        }

        /// <summary>
        /// Returns true when this call opened the transaction, false when one is already open.
        /// </summary>
        public bool BeginTransaction()
        {
            if (mTransaction != null)
                return false;
            mTransaction = mConnection.BeginTransaction();
            return true;
        }

        /// <summary>
        /// Commits the open transaction; does nothing when none is open.
        /// </summary>
        public void CommitTransaction()
        {
            if (mTransaction != null)
            {
                mTransaction.Commit();
                mTransaction = null;
            }
        }

        /// <summary>
        /// Rolls back the open transaction; does nothing when none is open.
        /// </summary>
        public void RollbackTransaction()
        {
            if (mTransaction != null)
            {
                mTransaction.Rollback();
                mTransaction = null;
            }
        }

        /// <summary>
        /// Runs one statement. Inside a transaction a failed statement is undone alone, as on
        /// Oracle, so the transaction stays open for its owner to commit or roll back.
        /// </summary>
        private int Run(Func<int> statement)
        {
            if (mTransaction == null)
                return statement();
            mTransaction.Save("STATEMENT");
            try
            {
                int result = statement();
                mTransaction.Release("STATEMENT");
                return result;
            }
            catch
            {
                mTransaction.Rollback("STATEMENT");
                throw;
            }
        }

        private NpgsqlCommand CreateCommand(string sql, ParameterCollection pars)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, mConnection, mTransaction);
            foreach (NpgsqlParameter p in pars.Parameters)
                cmd.Parameters.Add(p.Clone());
            return cmd;
        }
    }

    /// <summary>
    /// Parameters of one command, written @NAME in the SQL.
    /// </summary>
    public class ParameterCollection
    {
        internal List<NpgsqlParameter> Parameters = new List<NpgsqlParameter>();

        public ParameterCollection(DBLib DBLib)
        {
        }

        /// <summary>
        /// Binds a string, a char or DBNull.Value as text.
        /// </summary>
        public void AddString(string name, object value)
        {
            Add(name, value == null || value is DBNull ? null : value.ToString(), NpgsqlDbType.Varchar);
        }

        public void AddLong(string name, long value)
        {
            Add(name, value, NpgsqlDbType.Bigint);
        }

        /// <summary>
        /// Null binds NULL.
        /// </summary>
        public void AddDateTime(string name, DateTime? value)
        {
            Add(name, value, NpgsqlDbType.Timestamp);
        }

        /// <summary>
        /// Binds a column value of a base object; the type is taken from the value, or from the
        /// column for NULL.
        /// </summary>
        internal void Add(string name, object value)
        {
            Parameters.Add(new NpgsqlParameter(name, value ?? DBNull.Value));
        }

        private void Add(string name, object value, NpgsqlDbType type)
        {
            Parameters.Add(new NpgsqlParameter(name, type) { Value = value ?? DBNull.Value });
        }
    }
}
