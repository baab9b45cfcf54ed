/*
 * Shared fixtures for the covenant tests: a PostgreSQL connection, fresh codes and ids, list
 * lookups, small DataTable readers, and builders for a covenant, a set and a covenant in set. The
 * builders pass each Save result to MinusCheck, so a refused save throws at once. The assembly
 * attribute runs tests one after another, since they all write to the same database.
 */
using System;
using System.Data;
using cz.belletix.db;
using Xunit;

// The tests share one database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cz.belletix.isor.Covenants.Tests
{
    /// <summary>
    /// Opens the database that db/start.sh starts and builds the objects the tests rest on.
    /// </summary>
    internal static class TestDb
    {
        public const string Language = "EN";
        /// <summary>
        /// The user id every test saves with.
        /// </summary>
        public const long User = 7;

        public static DBLib Open()
        {
            // COVENANTS_DB overrides the default local connection string.
            return new DBLib(Environment.GetEnvironmentVariable("COVENANTS_DB")
                ?? "Host=localhost;Port=54329;Username=postgres;Database=covenants");
        }

        public static string NewCode(string prefix)
        {
            // Ten hex digits of a GUID keep codes unique across runs on the shared database.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// A fresh id, such as a partner or segment of the larger program.
        /// </summary>
        public static long NewId(DBLib db)
        {
            return Convert.ToInt64(db.GetDataTable("SELECT nextval('SEQ_ID')", new ParameterCollection(db)).Rows[0][0]);
        }

        public static long ListId(DBLib db, string code)
        {
            ParameterCollection pars = new ParameterCollection(db);
            pars.AddString("CODE", code);
            // Rows[0] throws when the code is not in LIST.
            return Convert.ToInt64(db.GetDataTable("SELECT IDLIST FROM LIST WHERE CODE = @CODE", pars).Rows[0][0]);
        }

        public static DataRow Row(DataTable dt, string idColumn, long id)
        {
            // Returns null when no row matches and also when several do, which tests use to assert
            // absence.
            DataRow[] rows = dt.Select(idColumn + " = " + id);
            return rows.Length == 1 ? rows[0] : null;
        }

        public static string[] Column(DataTable dt, string column)
        {
            string[] values = new string[dt.Rows.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = dt.Rows[i][column].ToString();
            return values;
        }

        public static Covenant NewCovenant(DBLib db, string expression)
        {
            Covenant c = new Covenant(db, Language);
            c.Code = NewCode("C");
            c.Name = c.Code;
            c.IsStandardBool = true;
            c.Expression = expression;
            c.ValidFrom = DateTime.Now.AddDays(-1);
            // Valid from yesterday for a year, so the covenant is current.
            c.ValidTo = DateTime.Now.AddYears(1);
            c.MinusCheck(c.Save(User));
            return c;
        }

        public static CovenantSet NewSet(DBLib db, long idPartner, DateTime? validFrom, DateTime? validTo, string stateCode)
        {
            CovenantSet s = new CovenantSet(db, Language);
            s.IdPartner = idPartner;
            s.ValidFrom = validFrom;
            s.ValidTo = validTo;
            s.StateCode = stateCode;
            // With the business year starting 2026-01-01, quarterly checks fall due at 2026-03-31.
            s.BusinessYearStart = new DateTime(2026, 1, 1);
            s.MinusCheck(s.Save(User));
            return s;
        }

        public static CovenantInSet NewCovenantInSet(DBLib db, long idSet, long idCovenant, bool isInternal)
        {
            CovenantInSet cis = new CovenantInSet(db, Language);
            cis.IdCovenantSet = idSet;
            cis.IdCovenant = idCovenant;
            cis.IsInternalBool = isInternal;
            cis.IncludeBool = true;
            // Quarterly and included, which the in-frequency results of the evaluation tests rely
            // on.
            cis.IdCheckFrequency = ListId(db, "CHECKFREQ_QUARTERLY");
            cis.ValidFrom = DateTime.Now.AddDays(-1);
            cis.ValidTo = DateTime.Now.AddYears(1);
            cis.MinusCheck(cis.Save(User));
            return cis;
        }
    }
}
