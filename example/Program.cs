/*
 * Runs the covenant workflow once against a PostgreSQL database. It saves a unit, a scale and a
 * covenant, then builds a covenant set that holds that covenant with a boundary, and finishes the
 * set. It records a set check with one covenant check, calculates it from two data items for the
 * first quarter, prints the results and clones the set into a new version. Each Save returns the
 * id that later objects take as a foreign key, so the steps must run in this order. Every result
 * goes through MinusCheck, which throws at the first negative one. No transaction is begun, so
 * DBLib runs each statement on its own.
 */
using System;
using System.Collections;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.isor.Covenants.Example
{
    /// <summary>
    /// A caller's path through the library: master data, a covenant set, its check and a new
    /// version of the set, on the database that db/start.sh starts.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Language code handed to every object; names and state names are read and written in it.
        /// </summary>
        private const string Language = "EN";
        /// <summary>
        /// User id passed to each Save, Finish, calculation and Clone call.
        /// </summary>
        private const long User = 1;
        /// <summary>
        /// One shared connection, opened in Main and used by ListId as well.
        /// </summary>
        private static DBLib db;

        public static void Main()
        {
            // The environment variable overrides the local default; the DBLib constructor opens
            // the connection at once, so an unreachable database fails here.
            db = new DBLib(Environment.GetEnvironmentVariable("COVENANTS_DB")
                ?? "Host=localhost;Port=54329;Username=postgres;Database=covenants");
            // Every validity period starts here. The set ends the day before the next year starts,
            // and the calculation period ends the day before the fourth month, the last day of the
            // first quarter.
            DateTime yearStart = new DateTime(DateTime.Today.Year, 1, 1);

            Unit unit = new Unit(db, Language);
            unit.Code = "CZK";
            unit.Name = "Czech crown";
            unit.ValidFrom = yearStart;
            unit.ValidTo = yearStart.AddYears(10);
            unit.MinusCheck(unit.Save(User));

            Scale scale = new Scale(db, Language);
            scale.Code = "THOUSAND";
            scale.Name = "Thousands";
            scale.ValidFrom = yearStart;
            scale.ValidTo = yearStart.AddYears(10);
            scale.MinusCheck(scale.Save(User));

            Covenant covenant = new Covenant(db, Language);
            covenant.Code = "TANGIBLE_EQUITY";
            covenant.Name = "Tangible equity";
            covenant.IsStandardBool = true;
            covenant.Expression = "#VALUE_EQUITY# - #VALUE_GOODWILL#";
            // unit.ID is only set after unit.Save above; set.ID, covenant.ID and scale.ID are used
            // the same way below.
            covenant.IdUnit = unit.ID;
            covenant.ValidFrom = yearStart;
            covenant.ValidTo = yearStart.AddYears(10);
            covenant.MinusCheck(covenant.Save(User));

            CovenantSet set = new CovenantSet(db, Language);
            set.IdPartner = 1001;
            set.Name = "Covenants of partner 1001";
            set.StateCode = "INPROCESS";
            set.BusinessYearStart = yearStart;
            set.ValidFrom = yearStart;
            set.ValidTo = yearStart.AddYears(1).AddDays(-1);
            set.MinusCheck(set.Save(User));

            CovenantInSet covenantInSet = new CovenantInSet(db, Language);
            covenantInSet.IdCovenantSet = set.ID;
            covenantInSet.IdCovenant = covenant.ID;
            covenantInSet.Name = covenant.Name;
            // Operator and check frequency are code list rows, looked up by code.
            covenantInSet.IdOperator = ListId("GREATER_EQUAL");
            covenantInSet.BoundaryValue = 500;
            covenantInSet.IdScale = scale.ID;
            covenantInSet.IdCheckFrequency = ListId("CHECKFREQ_QUARTERLY");
            covenantInSet.IncludeBool = true;
            covenantInSet.IsInternalBool = false;
            covenantInSet.ValidFrom = yearStart;
            // The item ends with the set; Value reads the date given above and would throw if it
            // were null.
            covenantInSet.ValidTo = set.ValidTo.Value;
            covenantInSet.MinusCheck(covenantInSet.Save(User));

            // As the tests check, Finish moves the set to FINISHED and ends the partner's earlier
            // finished set the day before this ValidFrom; without ValidFrom it returns -1001.
            set.MinusCheck(set.Finish(User));

            CovenantSetCheck setCheck = new CovenantSetCheck(db, Language);
            setCheck.IdCovenantSet = set.ID;
            setCheck.StateCode = "INPROCESS";
            setCheck.MinusCheck(setCheck.Save(User));

            CovenantCheck check = new CovenantCheck(db, Language);
            check.IdCovenantSetCheck = setCheck.ID;
            check.IdCovenantInSet = covenantInSet.ID;
            // The check takes its operator and boundary from the covenant in the set.
            check.IdOperator = covenantInSet.IdOperator;
            check.BoundaryValue = covenantInSet.BoundaryValue;
            check.IncludeInCalculation = "Y";
            check.MinusCheck(check.Save(User));

            // The partner's data for the first quarter, in thousands.
            Hashtable items = new Hashtable();
            // Keys are the item codes without the # marks of the expression, values are in
            // thousands; the expression on them gives 1200 - 300 = 900, compared by GREATER_EQUAL
            // with the boundary 500.
            items["VALUE_EQUITY"] = Item("VALUE_EQUITY", 1200);
            items["VALUE_GOODWILL"] = Item("VALUE_GOODWILL", 300);
            // The period runs from yearStart to the last day of the first quarter; the Save after
            // it writes the set check again.
            setCheck.CalculateSetCheck(items, yearStart, yearStart.AddMonths(3).AddDays(-1), User);
            setCheck.MinusCheck(setCheck.Save(User));

            foreach (DataRow dr in setCheck.GetCovenantChecks(0).Rows)
            {
                // The row only supplies an id; the constructor loads the stored check, whose value
                // and flags are printed.
                CovenantCheck c = new CovenantCheck(db, Language, Convert.ToInt64(dr["IdCovenantCheck"]));
                Console.WriteLine("Check " + dr["Name"] + ": value " + c.EvaluatedValue + ", Fulfils " + c.Fulfils
                    + ", FulfilsInFrequency " + c.FulfilsInFrequency);
            }
            Console.WriteLine("Set " + set.Code + ": Fulfils " + setCheck.Fulfils + ", FulfilsInFrequency " + setCheck.FulfilsInFrequency);

            // With 0 the partner stays; the tests show the copy gets a new FC/ code, state
            // INPROCESS and only the covenants still valid in the set.
            long idNewVersion = set.Clone(User, 0);
            set.MinusCheck(idNewVersion);
            CovenantSet newVersion = new CovenantSet(db, Language, idNewVersion);
            Console.WriteLine("New version " + newVersion.Code + ": " + newVersion.StateCode + " (" + newVersion.StateName + ")");
        }

        private static DataItemValueInfo Item(string code, decimal value)
        {
            // Every item is marked in thousands, matching the THOUSAND scale of the covenant in
            // the set.
            DataItemValueInfo item = new DataItemValueInfo();
            item.Code = code;
            item.ItemValue = value;
            item.Scale = DataItemScale.SCALE_THOUSAND;
            return item;
        }

        /// <summary>
        /// Id of a code list row, as the larger program's forms offer them.
        /// </summary>
        private static long ListId(string code)
        {
            ParameterCollection pars = new ParameterCollection(db);
            pars.AddString("CODE", code);
            // Rows[0] throws when no LIST row has the code.
            return Convert.ToInt64(db.GetDataTable("SELECT IDLIST FROM LIST WHERE CODE = @CODE", pars).Rows[0][0]);
        }
    }
}
