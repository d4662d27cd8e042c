/*
 * Runs GarteMex.CheckDbVersion on a fresh test database over its own open connection. The shipped
 * schema must pass with an empty message, and changing either version column must fail with a
 * message naming the stored value.
 */
using Microsoft.Data.SqlClient;
using Xunit;

namespace Mimerex.Tests
{
    public class GarteMexTests
    {
        static (bool Ok, string Message) Check(TestDb db)
        {
            using (var con = new SqlConnection(db.ConnectionString))
            {
                con.Open();
                bool ok = GarteMex.CheckDbVersion(con, out string msg);
                return (ok, msg);
            }
        }

        [Fact]
        public void ShippedDatabaseIsTheRequiredVersion()
        {
            using (var db = new TestDb())
                Assert.Equal((true, ""), Check(db));
        }

        [Theory]
        [InlineData("update tDb set Version='110'", "110")]
        [InlineData("update tDb set iDbVersion=99", "99")]
        public void OtherVersionIsRefused(string sql, string shown)
        {
            using (var db = new TestDb())
            {
                // Either column changed alone, Version or iDbVersion, sets the version shown in
                // the message.
                db.Sql(sql);
                Assert.Equal((false, "Error: Database is version " + shown + ", program requires version 111dev"), Check(db));
            }
        }
    }
}
