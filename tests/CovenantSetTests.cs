/*
 * Exercises covenant sets against a live database through one shared DBLib. Each test makes fresh
 * partner ids with TestDb.NewId, so that lists filtered by partner see only the sets the test
 * itself created. Sets are made with chosen validity and state. The tests then check codes,
 * loading, the list queries, ending, Finish and Clone. Two tests open a transaction on the shared
 * connection and roll it back, so that a forced failure or a clone leaves nothing behind.
 */
using System;
using System.Data;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.isor.Covenants.Tests
{
    /// <summary>
    /// Covenant sets, the covenants in them, finishing a set and its new versions.
    /// </summary>
    public class CovenantSetTests
    {
        /// <summary>
        /// Static, so all tests of the class share one connection and its transaction state.
        /// </summary>
        private static readonly DBLib db = TestDb.Open();
        /// <summary>
        /// A fixed past date, so sets ended in early 2025 are no longer valid today.
        /// </summary>
        private static readonly DateTime Jan2025 = new DateTime(2025, 1, 1);

        [Fact]
        public void CovenantSetIsSavedLoadedListedFoundAndEnded()
        {
            // Two partners keep the sets of the list checks apart.
            long partner = TestDb.NewId(db), partner2 = TestDb.NewId(db);
            // valid covers today. canceled starts today but is CANCELED. ended lasts one month of
            // 2025. later starts ten days into that month with an open end, so it overlaps ended.
            CovenantSet valid = TestDb.NewSet(db, partner, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), "INPROCESS");
            CovenantSet canceled = TestDb.NewSet(db, partner, DateTime.Today, DateTime.Today.AddDays(1), "CANCELED");
            CovenantSet ended = TestDb.NewSet(db, partner2, Jan2025, Jan2025.AddMonths(1), "FINISHED");
            CovenantSet later = TestDb.NewSet(db, partner2, Jan2025.AddDays(10), null, "FINISHED");

            // Codes are FC/, year and month of the save, a slash and six digits.
            string prefix = "FC/" + DateTime.Now.ToString("yyyy/MM") + "/";
            Assert.Matches("^" + prefix + "[0-9]{6}$", valid.Code);
            // canceled was saved right after valid, so its number is one higher, e.g. 000008 after
            // 000007, padded to six digits.
            Assert.Equal(prefix + (int.Parse(valid.Code.Substring(prefix.Length)) + 1).ToString("000000"), canceled.Code);

            // Loading by id restores the code and reads the state code and its EN name.
            CovenantSet loaded = new CovenantSet(db, "EN", valid.ID);
            Assert.Equal(valid.Code, loaded.Code);
            Assert.Equal("INPROCESS", loaded.StateCode);
            Assert.Equal("In process", loaded.StateName);

            // The list mixes spaces and a non-numeric entry. The numeric ids are still matched,
            // and a list of only x gives no rows below.
            string partners = partner + ", x," + partner2;
            // With both flags false, only valid and later are listed: canceled and the expired
            // ended drop out. With both true, all four come back in the asserted order.
            Assert.Equal(new[] { valid.Code, later.Code },
                TestDb.Column(CovenantSet.GetCovenantSets(db, partners, "EN", false, false), "CODE"));
            DataTable all = CovenantSet.GetCovenantSets(db, partners, "EN", true, true);
            Assert.Equal(new[] { canceled.Code, valid.Code, later.Code, ended.Code }, TestDb.Column(all, "CODE"));
            // STATE holds the state name in the requested language.
            Assert.Equal("Canceled", TestDb.Row(all, "IDCOVENANTSET", canceled.ID)["STATE"]);
            Assert.Empty(CovenantSet.GetCovenantSets(db, "x", "EN", true, true).Rows);

            // Although later also starts on that day, only ended is expected for it.
            Assert.Equal(new[] { ended.Code },
                TestDb.Column(CovenantSet.GetCovenantSetsForDate(db, partner2, "EN", Jan2025.AddDays(10)), "CODE"));
            // ended lists later as the other set of its partner whose dates overlap.
            Assert.Equal(new[] { later.Code }, TestDb.Column(ended.GetCovenantSetsInDates(), "CODE"));
            Assert.Equal(valid.ID, CovenantSet.GetIdCovenantSetByCode(db, valid.Code));

            // A set check is saved directly, without MinusCheck, and must appear in the set's
            // check list.
            CovenantSetCheck setCheck = new CovenantSetCheck(db, "EN");
            setCheck.IdCovenantSet = valid.ID;
            setCheck.StateCode = "INPROCESS";
            setCheck.Save(TestDb.User);
            Assert.Equal("INPROCESS", new CovenantSetCheck(db, "EN", setCheck.ID).StateCode);
            Assert.Equal(setCheck.ID, Convert.ToInt64(valid.GetCovenantSetChecks().Rows[0]["IDCOVENANTSETCHECK"]));

            // Ending writes ValidTo between a minute and a second before the assertion.
            Assert.True(loaded.EndCovenantSet(TestDb.User) > 0);
            DateTime? validTo = new CovenantSet(db, "EN", valid.ID).ValidTo;
            Assert.InRange(validTo.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(-1));
        }

        [Fact]
        public void CovenantInSetIsSavedLoadedFoundListedAndEnded()
        {
            // The set has no dates; only its covenants matter here.
            CovenantSet set = TestDb.NewSet(db, TestDb.NewId(db), null, null, "INPROCESS");
            Covenant debt = TestDb.NewCovenant(db, "#VALUE_DEBT# / #VALUE_EBITDA#");
            Covenant equity = TestDb.NewCovenant(db, "#VALUE_EQUITY#");
            // The last argument is the internal flag, as IsInternalBool on the loaded row
            // confirms.
            CovenantInSet external = TestDb.NewCovenantInSet(db, set.ID, debt.ID, false);
            CovenantInSet internalOne = TestDb.NewCovenantInSet(db, set.ID, equity.ID, true);
            internalOne.IdOperator = TestDb.ListId(db, "LESS");
            internalOne.BoundaryValue = 2.5m;
            // The row already has an id, so this Save updates it with the new operator and
            // boundary.
            internalOne.Save(TestDb.User);

            CovenantInSet loaded = new CovenantInSet(db, "EN", internalOne.ID);
            Assert.Equal(2.5m, loaded.BoundaryValue);
            Assert.True(loaded.IsInternalBool);
            CovenantInSet byIds = new CovenantInSet(db, "EN");
            // LoadByIds matches set, covenant and internal flag together; the same pair with false
            // finds nothing.
            Assert.True(byIds.LoadByIds(set.ID, equity.ID, true));
            Assert.Equal(internalOne.ID, byIds.ID);
            Assert.False(new CovenantInSet(db, "EN").LoadByIds(set.ID, equity.ID, false));

            // The second row is internalOne, whose LESS operator is listed as <. Filter 1 returns
            // only the external item, 2 only the internal one.
            DataTable all = set.GetCovenantInSets(0);
            Assert.Equal(2, all.Rows.Count);
            Assert.Equal("CHECKFREQ_QUARTERLY", all.Rows[1]["CHECKFREQUENCYCODE"]);
            Assert.Equal("Quarterly", all.Rows[1]["CHECKFREQUENCYNAME"]);
            Assert.Equal("<", all.Rows[1]["OPERATOR"]);
            Assert.Equal(external.ID, Convert.ToInt64(set.GetCovenantInSets(1).Rows[0]["IDCOVENANTINSET"]));
            Assert.Equal(internalOne.ID, Convert.ToInt64(set.GetCovenantInSets(2).Rows[0]["IDCOVENANTINSET"]));
            // The mask EBITDA leaves one row; a null mask leaves both.
            Assert.Single(set.GetCovenantInSetsWithMask(0, "EBITDA").Rows);
            Assert.Equal(2, set.GetCovenantInSetsWithMask(0, null).Rows.Count);

            // Once ended, the item drops out of the list.
            loaded.EndCovenantInSet(TestDb.User);
            Assert.Single(set.GetCovenantInSets(0).Rows);
        }

        /// <summary>
        /// Finish ends the partner's FINISHED set the day before the new set's ValidFrom, cutting
        /// it back by half a year. The INPROCESS set with the same dates is left as it is.
        /// </summary>
        [Fact]
        public void FinishEndsThePartnersFinishedSetTheDayBefore()
        {
            long partner = TestDb.NewId(db);
            CovenantSet old = TestDb.NewSet(db, partner, Jan2025, new DateTime(2026, 12, 31), "FINISHED");
            CovenantSet inProcess = TestDb.NewSet(db, partner, Jan2025, new DateTime(2026, 12, 31), "INPROCESS");
            CovenantSet set = TestDb.NewSet(db, partner, new DateTime(2026, 7, 1), new DateTime(2027, 6, 30), "INPROCESS");

            // On success Finish returns the set's id.
            Assert.Equal(set.ID, set.Finish(TestDb.User));

            Assert.Equal("FINISHED", new CovenantSet(db, "EN", set.ID).StateCode);
            Assert.Equal(new DateTime(2026, 6, 30), new CovenantSet(db, "EN", old.ID).ValidTo);
            Assert.Equal(new DateTime(2026, 12, 31), new CovenantSet(db, "EN", inProcess.ID).ValidTo);
        }

        /// <summary>
        /// Without ValidFrom, Finish returns -1001 and keeps the state.
        /// </summary>
        [Fact]
        public void FinishFailsWithoutValidFromOrWhenAnOverlappingSetIsNotEnded()
        {
            CovenantSet set = TestDb.NewSet(db, TestDb.NewId(db), null, null, "INPROCESS");

            Assert.Equal(-1001, set.Finish(TestDb.User));
            Assert.Equal("INPROCESS", new CovenantSet(db, "EN", set.ID).StateCode);

            // The overlapping FINISHED set of the same partner would be ended the day before
            // ValidFrom, giving a ValidTo a day earlier than its ValidFrom.
            TestDb.NewSet(db, set.IdPartner, Jan2025, new DateTime(2026, 12, 31), "FINISHED");
            set.ValidFrom = Jan2025;
            set.Save(TestDb.User);
            db.BeginTransaction();
            // NOT VALID makes PostgreSQL skip existing rows and check only rows written later. The
            // update Finish makes is therefore refused, and it returns -1001.
            db.ExecuteNonQuery("ALTER TABLE COVENANTSET ADD CONSTRAINT REFUSE CHECK (VALIDTO >= VALIDFROM) NOT VALID", new ParameterCollection(db));
            Assert.Equal(-1001, set.Finish(TestDb.User));
            Assert.Equal("INPROCESS", new CovenantSet(db, "EN", set.ID).StateCode);
            // DBLib undoes only the failed statement, so the transaction stays open until this
            // rollback, which also drops the constraint.
            db.RollbackTransaction();
        }

        [Fact]
        public void CloneMakesANewVersionWithTheValidCovenants()
        {
            long partner = TestDb.NewId(db), successor = TestDb.NewId(db);
            CovenantSet set = TestDb.NewSet(db, partner, Jan2025, new DateTime(2026, 12, 31), "FINISHED");
            // Place, name, EWS and segment are set so the copy can be compared field by field.
            set.IdPlace = 42;
            set.Name = "Set";
            set.EWS = "Y";
            set.IdSegment = 5;
            set.Save(TestDb.User);
            CovenantInSet kept = TestDb.NewCovenantInSet(db, set.ID, TestDb.NewCovenant(db, "1").ID, false);
            // The second item is internal and ended before cloning, so it must not be copied.
            TestDb.NewCovenantInSet(db, set.ID, TestDb.NewCovenant(db, "2").ID, true).EndCovenantInSet(TestDb.User);

            long id = set.Clone(TestDb.User, 0);

            CovenantSet copy = new CovenantSet(db, "EN", id);
            Assert.NotEqual(set.Code, copy.Code);
            Assert.StartsWith("FC/", copy.Code);
            Assert.Equal("INPROCESS", copy.StateCode);
            // Partner, name, EWS, segment and place carry over. BusinessYearStart is the asserted
            // date, and ValidFrom is empty.
            Assert.Equal(new object[] { partner, "Set", "Y", 5L, 42L, new DateTime(2026, 1, 1), null },
                new object[] { copy.IdPartner, copy.Name, copy.EWS, copy.IdSegment, copy.IdPlace, copy.BusinessYearStart, copy.ValidFrom });
            ParameterCollection pars = new ParameterCollection(db);
            pars.AddLong("ID", set.ID);
            // A currently valid NEW_VERSION relationship leads from the original, as ID0, to the
            // copy, as ID1.
            DataTable link = db.GetDataTable(@"SELECT r.ID1 FROM ID_RELATIONSHIPROLE r JOIN ID_ROLETYPE rt ON rt.IDROLETYPE = r.IDROLETYPE
                WHERE rt.CODE = 'NEW_VERSION' AND r.ID0 = @ID AND LOCALTIMESTAMP BETWEEN r.VALIDFROM AND r.VALIDTO", pars);
            Assert.Equal(id, Convert.ToInt64(link.Rows[0][0]));
            DataTable copied = copy.GetCovenantInSets(0);
            Assert.Single(copied.Rows);
            Assert.Equal(kept.IdCovenant, Convert.ToInt64(copied.Rows[0]["IDCOVENANT"]));
            // The copied item carries the set's place too.
            Assert.Equal(42L, copied.Rows[0]["IDPLACE"]);

            // A non-zero successor moves the new version to that partner.
            CovenantSet moved = new CovenantSet(db, "EN", set.Clone(TestDb.User, successor));
            Assert.Equal(successor, moved.IdPartner);
            Assert.Equal("INPROCESS", moved.StateCode);

            db.BeginTransaction();
            // Inside the caller's transaction the clone is undone by the rollback, so loading its
            // id finds no row.
            long rolledBack = set.Clone(TestDb.User, successor);
            db.RollbackTransaction();
            Assert.False(new CovenantSet(db, "EN").Load(rolledBack));
        }
    }
}
