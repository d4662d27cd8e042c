/*
 * Drives CmdLine with one positional conn parameter and the usermap switch. It checks how repeated
 * usermap values fill the static OverrideMap, which values and targets are refused, and the
 * parser's error messages.
 */
using System;
using System.Linq;
using Mimerex.ImportAD.Util;
using Mimerex.Tests;
using Xunit;

namespace Mimerex.ImportAD.Tests
{
    /// <summary>
    /// The parser and its usermap switch in-process. OverrideMap is static, so these tests share
    /// one class (never run in parallel) and each starts with it empty.
    /// </summary>
    public class CmdLineTests : IClassFixture<TestDb>
    {
        readonly TestDb db;

        public CmdLineTests(TestDb db)
        {
            this.db = db;
            // xUnit builds a new instance per test, so this clears the shared map before every
            // test.
            CmdLine.MapCmdLineParameter.OverrideMap.Clear();
        }

        static CmdLine Parse(params string[] args)
        {
            var cmdLine = new CmdLine();
            cmdLine.AddParam("conn", 0);
            cmdLine.AddMapParam(1);
            cmdLine.Parse(args);
            return cmdLine;
        }

        static string Map() => string.Join(" | ", CmdLine.MapCmdLineParameter.OverrideMap.Select(e => e.Key + "=" + e.Value.Value + (e.Value.IsStatic ? " static" : " AD")));

        [Fact]
        public void RepeatedUsermapFillsOverrideMap()
        {
            Parse("-usermap", "Company='ACME'", "/usermap", "@tPersonCust.[Dept]=AD.department", "-usermap", "Note='O''Brien'");
            // Company becomes @company. @tPersonCust.[Dept] becomes @tPersonCust_Dept with its
            // case kept. AD. is stripped from attributes, and a doubled quote collapses to one.
            Assert.Equal("@company=ACME static | @tPersonCust_Dept=department AD | @note=O'Brien static", Map());
        }

        [Theory]
        [InlineData("Company", "Map parameter must have this format: Target=Property")]
        [InlineData("Company=ACME", "Property must be either 'Static value' or AD.LDAP_Property")]
        public void MalformedUsermapIsRefused(string value, string message)
        {
            Assert.Equal(message, Assert.Throws<Exception>(() => Parse("-usermap", value)).Message);
            // A refused value leaves nothing behind in the map.
            Assert.Empty(CmdLine.MapCmdLineParameter.OverrideMap);
        }

        /// <summary>
        /// A static value ends at the first lone quote: an = inside is kept, and text after the
        /// closing quote is dropped.
        /// </summary>
        [Theory]
        [InlineData("Title='a=b'", "@title=a=b static")]
        [InlineData("Name='it''s' ignored'", "@name=it's static")]
        [InlineData("PersonalNumber=AD.employeeID", "@personalnumber=employeeID AD")]
        public void UsermapValueRules(string value, string entry)
        {
            Parse("-usermap", value);
            Assert.Equal(entry, Map());
        }

        [Fact]
        public void RepeatedTargetIsRefused()
        {
            // Company and company count as one target, so the second is refused.
            Assert.Throws<ArgumentException>(() => Parse("-usermap", "Company='A'", "-usermap", "company='B'"));
        }

        [Theory]
        [InlineData("Company='ACME'", true)]
        [InlineData("PersonalNumber=AD.employeeID", true)]
        [InlineData("@tPersonCust.[Dept]=AD.department", true)]
        [InlineData("@tPersonCust.[dept]=AD.department", false)]
        [InlineData("@tPersonCust.[Old]=AD.x", false)]
        [InlineData("@tPersonCust.[Title]=AD.title", false)]
        [InlineData("Email=AD.mail", false)]
        public void CheckValuesAcceptsKnownTargetsOnly(string value, bool accepted)
        {
            // Old has a removal time and Title belongs to tPerson. Only live, exact-case
            // tPersonCust columns pass, besides plain targets such as Company and PersonalNumber.
            db.Sql("delete from tColumn; insert into tColumn (sTable, sColumn, Removed) values ('tPersonCust', 'Dept', null), ('tPersonCust', 'Old', now()), ('tPerson', 'Title', null)");
            // CheckValues reads through the static Db.ConnectionString, which has to point at this
            // fixture.
            Db.ConnectionString = db.ConnectionString;
            Assert.Equal(accepted, Parse("-usermap", value)[1].CheckValues());
        }

        [Theory]
        [InlineData("-x", "Error: unknown parameter 'x'")]
        [InlineData("-Conn a", "Error: unknown parameter 'Conn'")]
        [InlineData("-conn a /conn b", "Error: multiple definition of 'conn'")]
        [InlineData("v", "Error: unbound value 'v'")]
        [InlineData("-conn a b", "Error: unbound value 'b'")]
        public void ParserRefusesWithMessage(string args, string message)
        {
            // Each row is one command line split on spaces. Names are case-sensitive, and a second
            // value after conn is unbound.
            Assert.Equal(message, Assert.Throws<CmdLineException>(() => Parse(args.Split(' '))).Message);
        }
    }
}
