/*
 * Exercises the master data classes against the test database. Units, scales and covenants are
 * saved, reloaded, listed by language, looked up by code and ended. Covenants are offered for a
 * segment through links written straight into ID_RELATIONSHIPROLE. The last two tests pin down
 * what Save returns: 0 when nothing changed, the id when forced, and -1001 when the database
 * refuses the row, which MinusCheck turns into an exception. Codes come from TestDb.NewCode, so
 * rows from earlier runs do not collide.
 */
using System;
using System.Data;
using cz.belletix.db;
using Npgsql;
using Xunit;

namespace cz.belletix.isor.Covenants.Tests
{
    /// <summary>
    /// Units, scales, covenant definitions and the covenants offered for a segment.
    /// </summary>
    public class MasterDataTests
    {
        private static readonly DBLib db = TestDb.Open();

        [Fact]
        public void UnitIsSavedLoadedListedFoundAndEnded()
        {
            Unit unit = new Unit(db, "EN");
            unit.Code = TestDb.NewCode("U");
            unit.Name = "Percent";
            // Valid from yesterday to tomorrow, so the unit counts as current now.
            unit.ValidFrom = DateTime.Now.AddDays(-1);
            unit.ValidTo = DateTime.Now.AddDays(1);
            long id = unit.Save(TestDb.User);

            Unit loaded = new Unit(db, "EN", id);
            Assert.Equal(unit.Code, loaded.Code);
            Assert.Equal("Percent", loaded.Name);
            // The name is stored for EN only, so the CS listing has the row but no name.
            Assert.Null(TestDb.Row(Unit.GetUnits(db, "CS", false), "IDUNIT", id)["NAME"] as string);
            Assert.Equal("Percent", TestDb.Row(Unit.GetUnits(db, "EN", false), "IDUNIT", id)["NAME"]);
            Assert.Equal(id, Unit.GetIdUnitByCode(db, unit.Code));
            // An unknown code gives -1 rather than an exception.
            Assert.Equal(-1, Unit.GetIdUnitByCode(db, TestDb.NewCode("U")));

            Assert.True(loaded.EndUnit(TestDb.User) > 0);
            // An ended unit leaves the current listing; passing true lists ended rows too.
            Assert.Null(TestDb.Row(Unit.GetUnits(db, "EN", false), "IDUNIT", id));
            Assert.NotNull(TestDb.Row(Unit.GetUnits(db, "EN", true), "IDUNIT", id));

            // A second unit with the same code makes the code ambiguous, and lookup by code then
            // gives -1.
            Unit twin = new Unit(db, "EN");
            twin.Code = unit.Code;
            twin.Save(TestDb.User);
            Assert.Equal(-1, Unit.GetIdUnitByCode(db, unit.Code));
        }

        [Fact]
        public void ScaleIsSavedLoadedListedFoundAndEnded()
        {
            Scale scale = new Scale(db, "EN");
            scale.Code = TestDb.NewCode("S");
            scale.Name = "Thousands";
            scale.ValidFrom = DateTime.Now.AddDays(-1);
            scale.ValidTo = DateTime.Now.AddDays(1);
            long id = scale.Save(TestDb.User);

            Scale loaded = new Scale(db, "EN", id);
            Assert.Equal("Thousands", loaded.Name);
            Assert.Equal("Thousands", TestDb.Row(Scale.GetScales(db, "EN", false), "IDSCALE", id)["NAME"]);
            Assert.Equal(id, Scale.GetIdScaleByCode(db, scale.Code));

            loaded.EndScale(TestDb.User);
            Assert.Null(TestDb.Row(Scale.GetScales(db, "EN", false), "IDSCALE", id));
            Assert.NotNull(TestDb.Row(Scale.GetScales(db, "EN", true), "IDSCALE", id));
        }

        [Fact]
        public void CovenantIsSavedLoadedListedFoundAndEnded()
        {
            Covenant covenant = TestDb.NewCovenant(db, "#VALUE_DEBT# / #VALUE_EBITDA#");

            Covenant loaded = new Covenant(db, "EN", covenant.ID);
            Assert.Equal(covenant.Code, loaded.Code);
            Assert.Equal("#VALUE_DEBT# / #VALUE_EBITDA#", loaded.Expression);
            // NewCovenant saves every covenant as standard.
            Assert.True(loaded.IsStandardBool);
            Assert.NotNull(TestDb.Row(Covenant.GetCovenants(db, "EN", false), "IDCOVENANT", covenant.ID));
            Assert.Equal(covenant.ID, Covenant.GetIdCovenantByCode(db, covenant.Code));
            Assert.Equal(-1, Covenant.GetIdCovenantByCode(db, TestDb.NewCode("C")));

            Assert.True(loaded.EndCovenant(TestDb.User) > 0);
            Assert.Null(TestDb.Row(Covenant.GetCovenants(db, "EN", false), "IDCOVENANT", covenant.ID));
            Assert.NotNull(TestDb.Row(Covenant.GetCovenants(db, "EN", true), "IDCOVENANT", covenant.ID));
        }

        [Fact]
        public void SegmentOffersValidLinkedCovenantsWithOtherLast()
        {
            long segment = TestDb.NewId(db);
            long template = TestDb.NewId(db);
            // OTHER and 2016_OTHER, Beta with a template and flag Y, Alpha with no template, a
            // link ended a second ago and a covenant linked to another segment.
            Covenant other = Offered(segment, "OTHER", "Aaa", "Y", template, DateTime.Now.AddDays(1));
            Covenant other2016 = Offered(segment, "2016_OTHER", "Delta", "N", template, DateTime.Now.AddDays(1));
            Covenant beta = Offered(segment, TestDb.NewCode("B"), "Beta", "Y", template, DateTime.Now.AddDays(1));
            Covenant alpha = Offered(segment, TestDb.NewCode("A"), "Alpha", "N", null, DateTime.Now.AddDays(1));
            Offered(segment, TestDb.NewCode("E"), "Ended link", "Y", template, DateTime.Now.AddSeconds(-1));
            Offered(TestDb.NewId(db), TestDb.NewCode("S"), "Other segment", "Y", template, DateTime.Now.AddDays(1));

            // Only current links of this segment are offered, with the OTHER codes last and Delta
            // (2016_OTHER) before Aaa (OTHER).
            Assert.Equal(new[] { "Alpha", "Beta", "Delta", "Aaa" },
                TestDb.Column(Covenant.GetCovenantsForSegment(db, segment), "NAME"));
            // The double entry flag splits the list: Y gives Beta and Aaa, N gives Alpha and
            // Delta.
            Assert.Equal(new[] { "Beta", "Aaa" },
                TestDb.Column(Covenant.GetCovenantsForSegmentAndAcc(db, segment, true), "NAME"));
            Assert.Equal(new[] { "Alpha", "Delta" },
                TestDb.Column(Covenant.GetCovenantsForSegmentAndAcc(db, segment, false), "NAME"));
            // Alpha has no template and drops out, and here Aaa comes before Delta.
            Assert.Equal(new[] { "Beta", "Aaa", "Delta" },
                TestDb.Column(Covenant.GetCovenantsForSegmentAndTemplate(db, segment, template), "NAME"));

            alpha.EndCovenant(TestDb.User);
            // Ending the covenant itself drops it, although its link is still valid.
            Assert.Equal(3, Covenant.GetCovenantsForSegment(db, segment).Rows.Count);
        }

        /// <summary>
        /// A covenant linked to the segment, as the administration of the larger program writes it.
        /// </summary>
        private Covenant Offered(long segment, string code, string name, string doubleEntryAcc, long? template, DateTime linkValidTo)
        {
            Covenant c = TestDb.NewCovenant(db, "1");
            c.Code = code;
            c.Name = name;
            c.Save(TestDb.User);
            ParameterCollection pars = new ParameterCollection(db);
            pars.AddLong("ID", c.ID);
            pars.AddLong("SEGMENT", segment);
            pars.AddString("ACC", doubleEntryAcc);
            // No template is written as -1.
            pars.AddLong("TEMPLATE", template ?? -1);
            pars.AddDateTime("VALIDFROM", DateTime.Now.AddDays(-1));
            pars.AddDateTime("VALIDTO", linkValidTo);
            // The link row takes its role type from the COVENANT_SEGMENT code; the covenant row
            // stays valid, and only the link ends at linkValidTo.
            db.ExecuteNonQuery(@"UPDATE COVENANT SET DOUBLEENTRYACC = @ACC, IDTEMPLATE = @TEMPLATE WHERE IDCOVENANT = @ID;
                INSERT INTO ID_RELATIONSHIPROLE (ID0, ID1, IDROLETYPE, VALIDFROM, VALIDTO)
                SELECT @ID, @SEGMENT, IDROLETYPE, @VALIDFROM, @VALIDTO FROM ID_ROLETYPE WHERE CODE = 'COVENANT_SEGMENT'", pars);
            return c;
        }

        [Fact]
        public void SaveReturnsZeroWithoutChangeAndFailsWhenTheRowIsRefused()
        {
            Unit unit = new Unit(db, "EN");
            unit.Code = TestDb.NewCode("U");
            long id = unit.Save(TestDb.User);
            // A repeated Save with no change stores nothing and returns 0, while Save(true) stores
            // anyway and returns the id.
            Assert.Equal(0, unit.Save(TestDb.User));
            Assert.Equal(id, unit.Save(true, TestDb.User));

            // A null code makes the database refuse the update.
            unit.Code = null;
            long result = unit.Save(TestDb.User);
            Assert.Equal(-1001, result);
            // MinusCheck wraps the database error in a plain Exception and does nothing for 0.
            Exception e = Assert.Throws<Exception>(() => unit.MinusCheck(result));
            Assert.IsType<PostgresException>(e.InnerException);
            unit.MinusCheck(0);
            // The refused update left the stored code as it was.
            Assert.NotNull(new Unit(db, "EN", id).Code);
        }

        [Fact]
        public void RefusedSaveLeavesTheCallersTransactionToTheCaller()
        {
            db.BeginTransaction();
            Unit unit = new Unit(db, "EN");
            unit.Code = TestDb.NewCode("U");
            unit.Save(TestDb.User);
            CovenantInSet covenantInSet = new CovenantInSet(db, "EN");
            // YES is refused as a flag value, just as the missing codes of the new unit, scale and
            // covenant are.
            covenantInSet.Include = "YES";
            CovenantCheck check = new CovenantCheck(db, "EN");
            check.Fulfils = "YES";
            CovenantSetCheck setCheck = new CovenantSetCheck(db, "EN");
            setCheck.Fulfils = "YES";

            Assert.Equal(new long[] { -1001, -1001, -1001, -1001, -1001, -1001 }, new[] {
                new Unit(db, "EN").Save(true, TestDb.User), new Scale(db, "EN").Save(true, TestDb.User),
                new Covenant(db, "EN").Save(true, TestDb.User), covenantInSet.Save(TestDb.User),
                check.Save(TestDb.User), setCheck.Save(TestDb.User) });
            // The caller's transaction still commits after six refusals and keeps the unit saved
            // before them.
            db.CommitTransaction();
            Assert.Equal(unit.ID, Unit.GetIdUnitByCode(db, unit.Code));
        }
    }
}
