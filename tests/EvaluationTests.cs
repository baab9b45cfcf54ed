/*
 * Exercises covenant evaluation against the test database: whether a covenant in a set falls due
 * for a check frequency, how one covenant check evaluates its expression against data items and
 * compares the result with its boundary, and how a covenant set check recalculates its checks.
 * Each test builds fresh records through the helpers at the bottom. Those helpers create a partner
 * id, a set, a covenant and a quarterly covenant in set before saving the check, so no two tests
 * share rows. Calculations use the period 2026-01-01 to 2026-03-31 unless a test needs another end
 * date.
 */
using System;
using System.Collections;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.isor.Covenants.Tests
{
    /// <summary>
    /// Check frequency, covenant checks and covenant set checks.
    /// </summary>
    public class EvaluationTests
    {
        /// <summary>
        /// One connection serves the whole class, and tests run one at a time because TestDb turns
        /// off parallel runs.
        /// </summary>
        private static readonly DBLib db = TestDb.Open();

        /// <summary>
        /// Each row gives a frequency list code, a business year start, a data end date, a last
        /// check date and whether the check falls due. EXACT is due one year after the check date,
        /// with 2024-02-29 leading to 2025-02-28, and is not due without a check date. MONTHLY
        /// accepts 2026-02-28 and 02-27 but not 02-26. QUARTERLY and HALFYEARLY count from the
        /// business year start, so 2026-08-31 and 2026-03-31 are not due. A code that is no
        /// frequency, or none, is not due.
        /// </summary>
        [Theory]
        [InlineData("CHECKFREQ_EXACT", "2026-01-01", "2026-06-30", "2025-06-30", true)]
        [InlineData("CHECKFREQ_EXACT", "2026-01-01", "2026-06-29", "2025-06-30", false)]
        [InlineData("CHECKFREQ_EXACT", "2026-01-01", "2025-02-28", "2024-02-29", true)]
        [InlineData("CHECKFREQ_EXACT", "2026-01-01", "2025-02-27", "2024-02-28", false)]
        [InlineData("CHECKFREQ_EXACT", "2026-01-01", "2026-06-30", null, false)]
        [InlineData("CHECKFREQ_MONTHLY", "2026-01-01", "2026-02-28", null, true)]
        [InlineData("CHECKFREQ_MONTHLY", "2026-01-01", "2026-02-27", null, true)]
        [InlineData("CHECKFREQ_MONTHLY", "2026-01-01", "2026-02-26", null, false)]
        [InlineData("CHECKFREQ_QUARTERLY", "2026-01-01", "2026-09-30", null, true)]
        [InlineData("CHECKFREQ_QUARTERLY", "2026-01-01", "2026-09-29", null, true)]
        [InlineData("CHECKFREQ_QUARTERLY", "2026-01-01", "2026-08-31", null, false)]
        [InlineData("CHECKFREQ_HALFYEARLY", "2026-01-01", "2026-06-30", null, true)]
        [InlineData("CHECKFREQ_HALFYEARLY", "2026-01-01", "2026-03-31", null, false)]
        [InlineData("CHECKFREQ_ANNUAL", "2025-07-01", "2026-06-30", null, true)]
        [InlineData("CHECKFREQ_ANNUAL", "2025-07-01", "2026-12-31", null, false)]
        [InlineData("CHECKFREQ_SEASON", "2026-01-01", "2026-05-17", null, true)]
        [InlineData("LESS", "2026-01-01", "2026-03-31", null, false)]
        [InlineData(null, "2026-01-01", "2026-03-31", null, false)]
        public void CheckFallsDueByFrequency(string frequency, string busYearStart, string dataEndDate, string checkDate, bool expected)
        {
            CovenantInSet cis = new CovenantInSet(db, "EN");
            // A null frequency leaves IdCheckFrequency empty, since ListId would find no list row
            // for it.
            cis.IdCheckFrequency = frequency == null ? (long?)null : TestDb.ListId(db, frequency);
            cis.CheckDate = checkDate == null ? (DateTime?)null : DateTime.Parse(checkDate);
            string code;

            Assert.Equal(expected, cis.IsInFrequency(DateTime.Parse(busYearStart), DateTime.Parse(dataEndDate), out code));
            // The out code echoes the list code, even LESS, which is no frequency, and is empty
            // when there is no frequency.
            Assert.Equal(frequency ?? "", code);
        }

        [Fact]
        public void CovenantCheckIsCalculatedSavedAndLoaded()
        {
            // Debt is 6000 in units and EBITDA is 2 in thousands, that is 2000, so the expression
            // gives 6000 / 2000 = 3 once scales are applied.
            Hashtable items = Items(Item("VALUE_DEBT", 6000), Item("VALUE_EBITDA", 2, DataItemScale.SCALE_THOUSAND));
            CovenantCheck check = NewCheck("#VALUE_DEBT# / #VALUE_EBITDA#", "LESS_EQUAL", 4);

            check.CalculateCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31));
            // MinusCheck turns a negative Save result into an exception, so a refused row fails
            // the test here rather than at the load below.
            check.MinusCheck(check.Save(TestDb.User));

            CovenantCheck loaded = new CovenantCheck(db, "EN", check.ID);
            Assert.Equal(3m, loaded.EvaluatedValue);
            // The difference is 1, the distance between boundary 4 and value 3.
            Assert.Equal(1m, loaded.EvaluatedValueDiff);
            Assert.Equal("Y", loaded.Fulfils);
            Assert.Equal("Y", loaded.FulfilsInFrequency);
            Assert.Contains("Fulfils=Y", loaded.CheckLog);
        }

        [Theory]
        [InlineData("LESS", 3, "N")]
        [InlineData("LESS_EQUAL", 3, "Y")]
        [InlineData("EQUAL", 3, "Y")]
        [InlineData("NOT_EQUAL", 3, "N")]
        [InlineData("GREATER_EQUAL", 4, "N")]
        [InlineData("GREATER", 2, "Y")]
        public void OperatorComparesValueWithBoundary(string operatorCode, int boundary, string expected)
        {
            // -(1 - 3) * 1.5 evaluates to 3. So LESS 3 and NOT_EQUAL 3 fail, LESS_EQUAL 3 and
            // EQUAL 3 hold, GREATER_EQUAL 4 fails and GREATER 2 holds; the unary minus and
            // brackets are part of what is checked.
            Assert.Equal(expected, Calculate("-(1 - #VALUE_A#) * 1.5", operatorCode, boundary, Items(Item("VALUE_A", 3))).Fulfils);
        }

        [Theory]
        [InlineData("THOUSAND", "Y")]
        [InlineData("MILLION", "N")]
        public void BoundaryIsScaledByTheCovenantScale(string scaleCode, string expected)
        {
            // The scale is chosen by its code, and its id goes on the covenant in set so the
            // boundary is read in that scale.
            Scale scale = new Scale(db, "EN");
            scale.Code = scaleCode;
            scale.Save(TestDb.User);

            // The item is 2 thousands, 2000. The boundary 2 means 2000 in thousands, so EQUAL
            // holds, but 2,000,000 in millions, so it fails.
            CovenantCheck check = Calculate("#VALUE_A#", "EQUAL", 2, Items(Item("VALUE_A", 2, DataItemScale.SCALE_THOUSAND)), cis => cis.IdScale = scale.ID);

            Assert.Equal(expected, check.Fulfils);
        }

        [Fact]
        public void MissingOrInvalidInputsGiveTheirStatus()
        {
            // VALUE_EUR carries a currency id that differs from the one the covenant in set is
            // given in the last case.
            Hashtable items = Items(Item("VALUE_A", 3), Item("VALUE_ZERO", 0), Item("VALUE_EUR", 1, DataItemScale.SCALE_UNIT, 978));

            Assert.Equal("A", Calculate("#VALUE_A#", null, 2, items).Fulfils);
            Assert.Equal("I", Calculate("#VALUE_A# + #VALUE_B#", "LESS", 2, items).Fulfils);
            Assert.Equal("M", Calculate("#VALUE_A# + #DEBT#", "LESS", 2, items).Fulfils);
            Assert.Equal("M", Calculate("#VALUE_A# / #VALUE_ZERO#", "LESS", 2, items).Fulfils);
            Assert.Equal("M", Calculate("#VALUE_A# +", "LESS", 2, items).Fulfils);
            Assert.Equal("C", Calculate("#VALUE_A# + #VALUE_EUR#", "LESS", 2, items, cis => cis.IdCurrency = 203).Fulfils);
        }

        [Fact]
        public void CheckOutOfFrequencyOrNotIncludedIsNotInFrequency()
        {
            Hashtable items = Items(Item("VALUE_A", 3));
            CovenantCheck outOfFrequency = NewCheck("#VALUE_A#", "LESS", 4);
            // 2026-04-30 is no quarter end, so the check still evaluates (3 < 4 gives Y) but
            // FulfilsInFrequency is F.
            outOfFrequency.CalculateCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 4, 30));
            CovenantCheck notIncluded = NewCheck("#VALUE_A#", "LESS", 4);
            // Once excluded from calculation, this check is also F in frequency, although its
            // period ends on a quarter end.
            notIncluded.IncludeInCalculation = "N";
            notIncluded.CalculateCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31));

            Assert.Equal(new[] { "Y", "F", "Y", "F" },
                new[] { outOfFrequency.Fulfils, outOfFrequency.FulfilsInFrequency, notIncluded.Fulfils, notIncluded.FulfilsInFrequency });
        }

        [Fact]
        public void SetCheckRecalculatesItsChecksAndTakesTheWorstIncluded()
        {
            Hashtable items = Items(Item("VALUE_A", 3));
            CovenantSetCheck setCheck = new CovenantSetCheck(db, "EN");
            // The state is saved first so the test can assert that the set calculation leaves
            // INPROCESS unchanged.
            setCheck.StateCode = "INPROCESS";
            setCheck.Save(TestDb.User);
            CovenantCheck fulfilled = NewCheck("#VALUE_A#", "LESS", 4, setCheck.ID);
            CovenantCheck failed = NewCheck("#VALUE_A#", "GREATER", 4, setCheck.ID);
            CovenantCheck notInCalculation = NewCheck("#VALUE_B#", "GREATER", 4, setCheck.ID);
            notInCalculation.IncludeInCalculation = "N";
            notInCalculation.Save(TestDb.User);
            // Include false is applied through NewCheck's setUp, which saves the covenant in set
            // again before the check is created.
            CovenantCheck notInSet = NewCheck("#DEBT#", "LESS", 4, setCheck.ID, cis => cis.IncludeBool = false);
            // All four checks belong to the set, including the two kept out of the calculation.
            Assert.Equal(4, setCheck.GetCovenantChecks(0).Rows.Count);

            setCheck.CalculateSetCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), TestDb.User);
            setCheck.MinusCheck(setCheck.Save(TestDb.User));

            CovenantSetCheck loaded = new CovenantSetCheck(db, "EN", setCheck.ID);
            Assert.Equal(new[] { "N", "N", "INPROCESS" }, new[] { loaded.Fulfils, loaded.FulfilsInFrequency, loaded.StateCode });
            Assert.Equal(new[] { "Y", "N", "I", "M" }, new[] {
                new CovenantCheck(db, "EN", fulfilled.ID).Fulfils, new CovenantCheck(db, "EN", failed.ID).Fulfils,
                new CovenantCheck(db, "EN", notInCalculation.ID).Fulfils, new CovenantCheck(db, "EN", notInSet.ID).Fulfils });

            CovenantSetCheck empty = new CovenantSetCheck(db, "EN");
            // Save(true) stores the new set check although no field was set; a plain Save without
            // a change returns 0.
            empty.Save(true, TestDb.User);
            empty.CalculateSetCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), TestDb.User);
            // With no checks, the set fulfils (Y) but is not in frequency (F).
            Assert.Equal(new[] { "Y", "F" }, new[] { empty.Fulfils, empty.FulfilsInFrequency });
        }

        [Fact]
        public void FailedCheckSaveStopsTheSetCalculation()
        {
            CovenantSetCheck setCheck = new CovenantSetCheck(db, "EN");
            setCheck.Save(true, TestDb.User);
            NewCheck("#VALUE_A#", "LESS", 4, setCheck.ID);
            db.BeginTransaction();
            // A NOT VALID check constraint ignores existing rows but refuses any new non-null
            // FULFILS, so saving the calculated check fails; the rollback removes the constraint
            // again.
            db.ExecuteNonQuery("ALTER TABLE COVENANTCHECK ADD CONSTRAINT REFUSE CHECK (FULFILS IS NULL) NOT VALID", new ParameterCollection(db));

            // The refused save must surface from CalculateSetCheck as a plain Exception, the exact
            // type Assert.Throws requires.
            Assert.Throws<Exception>(() => setCheck.CalculateSetCheck(Items(Item("VALUE_A", 3)), new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), TestDb.User));
            db.RollbackTransaction();
        }

        #region helpers
        /// <summary>
        /// Scale defaults to units and currency id to 0.
        /// </summary>
        private static DataItemValueInfo Item(string code, decimal value, DataItemScale scale = DataItemScale.SCALE_UNIT, long idCurrency = 0)
        {
            DataItemValueInfo item = new DataItemValueInfo();
            item.Code = code;
            item.ItemValue = value;
            item.Scale = scale;
            item.IdCurrency = idCurrency;
            return item;
        }

        /// <summary>
        /// Keys items by code, as expressions refer to them; a repeated code keeps the last item.
        /// </summary>
        private static Hashtable Items(params DataItemValueInfo[] values)
        {
            Hashtable items = new Hashtable();
            foreach (DataItemValueInfo item in values)
                items[item.Code] = item;
            return items;
        }

        /// <summary>
        /// A saved check of a new standard covenant in a new set, included and checked quarterly.
        /// </summary>
        private CovenantCheck NewCheck(string expression, string operatorCode, decimal boundary, long? idSetCheck = null, Action<CovenantInSet> setUp = null)
        {
            // Each check gets its own partner id and a set in state INPROCESS, so tests never
            // share a set.
            CovenantSet set = TestDb.NewSet(db, TestDb.NewId(db), null, null, "INPROCESS");
            CovenantInSet cis = TestDb.NewCovenantInSet(db, set.ID, TestDb.NewCovenant(db, expression).ID, false);
            if (setUp != null)
            {
                // setUp changes a covenant in set that NewCovenantInSet already saved, so it is
                // saved again before the check refers to it.
                setUp(cis);
                cis.Save(TestDb.User);
            }
            CovenantCheck check = new CovenantCheck(db, "EN");
            check.IdCovenantSetCheck = idSetCheck;
            check.IdCovenantInSet = cis.ID;
            // A null operator stays null, and the check then evaluates to status A.
            check.IdOperator = operatorCode == null ? (long?)null : TestDb.ListId(db, operatorCode);
            check.BoundaryValue = boundary;
            check.IncludeInCalculation = "Y";
            check.MinusCheck(check.Save(TestDb.User));
            return check;
        }

        private CovenantCheck Calculate(string expression, string operatorCode, decimal boundary, Hashtable items, Action<CovenantInSet> setUp = null)
        {
            CovenantCheck check = NewCheck(expression, operatorCode, boundary, null, setUp);
            // The fixed period ends on a quarter end, so the quarterly covenant in set is in
            // frequency.
            check.CalculateCheck(items, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31));
            return check;
        }
        #endregion
    }
}
