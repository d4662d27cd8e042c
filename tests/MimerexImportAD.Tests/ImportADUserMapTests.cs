/*
 * Runs the built ImportADUserMap example under Mono against a fresh database with a live Dept
 * column, then checks the exit code and output. The output is the map with its verdict, or, once
 * the stored version is changed, only the version error with exit code 1.
 */
using Mimerex.Tests;
using Xunit;

namespace Mimerex.ImportAD.Tests
{
    /// <summary>The example program under Mono: the version check of part 003, then the map.</summary>
    public class ImportADUserMapTests
    {
        [Theory]
        [InlineData("select 1", 0, "@company = ACME (static)\n@tPersonCust_Dept = department (AD attribute)\nusermap OK")]
        [InlineData("update tDb set Version='110'", 1, "Error: Database is version 110, program requires version 111dev")]
        public void ChecksVersionThenPrintsMapAndVerdict(string sql, int code, string output)
        {
            using (var db = new TestDb())
            {
                // select 1 changes nothing, so the first case keeps the shipped version.
                db.Sql("insert into tColumn (sTable, sColumn) values ('tPersonCust', 'Dept'); alter table tPersonCust add Dept varchar(255) null; " + sql);
                var r = TestDb.Mono(TestDb.Exe("examples/ImportADUserMap", "ImportADUserMap"), TestDb.Repo("."),
                    "-conn", db.ConnectionString, "-usermap", "Company='ACME'", "-usermap", "@tPersonCust.[Dept]=AD.department");
                Assert.Equal((code, output), (r.Code, r.Output.Trim().Replace("\r", "")));
            }
        }
    }
}
