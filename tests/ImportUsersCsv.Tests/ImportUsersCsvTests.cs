/*
 * Tests the CSV user import. Each test gets a fresh database holding a system row and four
 * persons, writes users.csv into a temp folder, and runs the program under Mono with /server and
 * /db appended. Results are read from tPerson through Person or raw SQL. The last tests use
 * CSVReader directly on small files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// xUnit builds one instance per test, so no two tests share a database or folder.
    /// </summary>
    public class ImportUsersCsvTests : IDisposable
    {
        readonly TestDb db = new TestDb();
        readonly string dir = Path.Combine(Path.GetTempPath(), "usercsv_" + Guid.NewGuid().ToString("N"));
        static readonly string Exe = TestDb.Exe("006_Mimerex", "ImportUsersCsv");

        // Local times are converted with the machine's zone: the runs below take it from TZ.
        static ImportUsersCsvTests() => Environment.SetEnvironmentVariable("TZ", "Europe/Prague");

        public ImportUsersCsvTests()
        {
            Directory.CreateDirectory(dir);
            // With the system row first, these rows get ids 2 to 5: anna, bob, fred (AdGUID g3)
            // and the guest. BadCellSkipsOnlyItsLine reads ids 2, 3 and 4.
            db.Sql(@"insert into tPerson (sPerson, sPersonLogin, sPersonAdGuid, bPersonGuest) values
                ('Old', 'anna', null, 0), ('Old', 'bob', null, 0), ('Old', 'fred', 'g3', 0), ('Guest', 'guest', null, 1)");
        }

        public void Dispose()
        {
            db.Dispose();
            Directory.Delete(dir, true);
        }

        // Writes users.csv and runs the exe on it: "/csv users.csv" goes in args, /server and /db are added.
        (int Code, string Output) Run(string csv, string args)
        {
            File.WriteAllText(Path.Combine(dir, "users.csv"), csv);
            // The switches from args come first, and /server localhost /db with the database name
            // are added after them.
            return TestDb.Mono(Exe, dir, args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Concat(new[] { "/server", "localhost", "/db", db.Name }).ToArray());
        }

        /// <summary>
        /// Matches on sPersonLogin or SamAccountName, so a person whose login moved to
        /// SamAccountName is still found; columns come back tab-separated.
        /// </summary>
        string Person(string login, string cols) => db.Sql("select " + cols + " from tPerson where sPersonLogin='" + login + "' or SamAccountName='" + login + "'");

        [Fact]
        public void UpdatesUsersByLogin()
        {
            db.Sql("update tPerson set liPersonManagerPersonId=3 where sPersonLogin='anna'"); // no ManagerID column: it stays
            // The quoted phone keeps its comma, and Company names the account. anna's FullName is
            // empty, so sPerson is built from first and last name.
            var r = Run("AdGUID,Login,FirstName,LastName,FullName,Email,Phone,Department,Company\n" +
                ",anna,Anna,Novak,,anna@x.cz,\"+420 1,2\",Sales,Acme\n" +
                ",fred,Fred,Flint,Fred F,,,,\n", "/csv users.csv");
            Assert.Equal(0, r.Code);
            Assert.Equal("Anna Novak\tAnna\tNovak\tanna@x.cz\t+420 1,2\tSales\tAcme\t3", Person("anna",
                "sPerson, sFirstName, sLastName, sPersonEmail, sPersonPhone, sPersonDepartment, (select sAccount from tAccount where iAccountId=liAccountId), liPersonManagerPersonId"));
            // The old AdGUID decides (every SET reads the old row): the login moves to SamAccountName.
            Assert.Equal("Fred F\tNULL\tfred\tNULL", Person("fred", "sPerson, sPersonLogin, SamAccountName, sPersonAdGuid"));
            // bob is not in the file and, without /remove, keeps his old name.
            Assert.Equal("Old", Person("bob", "sPerson"));

            // No Company column: the account stays; fred is found by the SamAccountName his login moved to.
            Assert.Equal(0, Run("Login,FullName\nanna,Anna N\nfred,Fred G\n", "/csv users.csv").Code);
            Assert.Equal("Anna N\tAcme", Person("anna", "sPerson, (select sAccount from tAccount where iAccountId=liAccountId)"));
            Assert.Equal("Fred G", Person("fred", "sPerson"));
        }

        [Fact]
        public void AddInsertsNewUsersAndRecoversRemoved()
        {
            // Removing bob first shows that /add restores a removed person, since Person returns a
            // single row for him.
            db.Sql("update tPerson set dPersonRemoved=utc_timestamp() where sPersonLogin='bob'");
            var r = Run("Login,FirstName,LastName,FullName,Company\nbob,Bob,Brown,,\ndan,Dan,White,,Acme\n", "/csv users.csv /add");
            Assert.Equal(0, r.Code);
            Assert.Equal("Bob Brown\tNULL", Person("bob", "sPerson, dPersonRemoved"));
            // A new person gets the account named by Company, bPersonSystem 0, and exactly one
            // tRolePerson row for role 1.
            Assert.Equal("Dan White\tAcme\t0\t1", Person("dan",
                "sPerson, (select sAccount from tAccount where iAccountId=liAccountId), bPersonSystem+0, (select count(*) from tRolePerson where liRolePersonPersonId=iPersonId and liRolePersonRoleId=1)"));
        }

        [Fact]
        public void RemoveMarksUsersNotInCsv()
        {
            // /remove sets dPersonRemoved on everyone missing from the file except the system row
            // and the guest: system 0, anna 0, bob 1, fred 1, guest 0.
            Assert.Equal(0, Run("Login,FullName\nanna,Anna\n", "/csv users.csv /remove").Code);
            Assert.Equal("system\t0\nanna\t0\nbob\t1\nfred\t1\nguest\t0", db.Sql("select sPersonLogin, dPersonRemoved is not null from tPerson order by iPersonId"));
        }

        [Fact]
        public void NoHeadersTakesColumnsByPosition()
        {
            // /cols maps positions and 0 skips a field, so 'anna,x,Anna,Novak' gives login anna,
            // first name Anna and last name Novak.
            var r = Run("anna,x,Anna,Novak\nbob,x,Bob,Brown\n", "/csv users.csv /nohdrs /cols Login,0,FirstName,LastName");
            Assert.Equal(0, r.Code);
            Assert.Equal("Anna Novak\tAnna", Person("anna", "sPerson, sFirstName"));
            Assert.Equal("Bob Brown", Person("bob", "sPerson"));
        }

        [Fact]
        public void KeyEmailMatchesByEmail()
        {
            db.Sql("update tPerson set sPersonEmail='a@x.cz' where sPersonLogin='anna'");
            // /key Email finds anna by her address, and the Login column then renames her to
            // anna2.
            Assert.Equal(0, Run("Email,FullName,Login\na@x.cz,Anna E,anna2\n", "/csv users.csv /key Email").Code);
            Assert.Equal("Anna E\ta@x.cz", Person("anna2", "sPerson, sPersonEmail"));
        }

        [Fact]
        public void ManagerAndDelegateLinkByCsvId()
        {
            // ID is local to the file, and ManagerID and DelegateID refer to it. anna's DelegateID
            // 2 gives bob and bob's ManagerID 1 gives anna. mia, of another company, gets anna as
            // manager but no delegate.
            var r = Run("ID,Login,FullName,ManagerID,DelegateID,Company\n1,anna,A,,2,Acme\n2,bob,B,1,,Acme\n3,mia,M,1,2,Other\n", "/csv users.csv /add");
            Assert.Equal(0, r.Code);
            // A delegate must be of the same company.
            Assert.Equal("anna\tNULL\tbob\nbob\tanna\tNULL\nmia\tanna\tNULL", db.Sql(@"select p.sPersonLogin, m.sPersonLogin, d.sPersonLogin from tPerson p
                left join tPerson m on m.iPersonId=p.liPersonManagerPersonId left join tPerson d on d.iPersonId=p.liPersonDelegatePersonId
                where p.sPersonLogin in ('anna','bob','mia') order by p.iPersonId"));
        }

        [Fact]
        public void CustomColumnIsFilled()
        {
            // The column is added to tPersonCust and registered in tColumn; the header
            // @tPersonCust.Badge names both table and column.
            db.Sql("alter table tPersonCust add Badge varchar(50) null; insert into tColumn (sTable, sColumn, sTitle) values ('tPersonCust', 'Badge', 'Badge')");
            Assert.Equal(0, Run("Login,FullName,@tPersonCust.Badge\nanna,Anna,B-1\nnew,New,B-2\n", "/csv users.csv /add").Code);
            Assert.Equal("anna\tB-1\nnew\tB-2", db.Sql("select sPersonLogin, Badge from tPerson join tPersonCust on liPersonId=iPersonId where Badge is not null order by iPersonId"));
        }

        /// <summary>
        /// With TZ set to Europe/Prague, 10:00 local time is stored as 09:00 UTC in January (UTC+1)
        /// and 08:00 in July (UTC+2). With /utcdate the times are stored unchanged.
        /// </summary>
        [Theory]
        [InlineData("", "2024-01-15 09:00:00\t2024-07-01 08:00:00")]
        [InlineData("/utcdate", "2024-01-15 10:00:00\t2024-07-01 10:00:00")]
        public void DatesAreLocalUnlessUtcdate(string utc, string expected)
        {
            Assert.Equal(0, Run("Login,FullName,OutOfOfficeSinceDate,OutOfOfficeUntilDate\nanna,A,2024-01-15 10:00,2024-07-01 10:00\n", "/csv users.csv " + utc).Code);
            Assert.Equal(expected, Person("anna", "OutOfOfficeSince, OutOfOfficeUntil"));
        }

        [Fact]
        public void BadCellSkipsOnlyItsLine()
        {
            var r = Run("Login,FullName,LocaleID,IsHidden\nanna,A,xx,0\nbob,B,1033,2\nfred,F,1029,1\n", "/csv users.csv");
            Assert.Equal(0, r.Code);
            Assert.Contains("Line 2, col 2: bad value 'xx', skipping line", r.Output);
            Assert.Contains("Line 3, col 3: bad value '2', skipping line", r.Output);
            // Ids 2 and 3 keep their old values, id 4 takes all of its line, and the run still
            // exits 0.
            Assert.Equal("Old\tNULL\t0\nOld\tNULL\t0\nF\t1029\t1", db.Sql("select sPerson, iPersonLocaleId, bHidden+0 from tPerson where iPersonId in (2,3,4)"));
        }

        // Each refusal leaves the database as it was.
        [Theory]
        [InlineData(null, null, "", "Missing parameter 'csv'")]
        [InlineData(null, null, "/help", "PreferredLang - Preferred language")]
        [InlineData(null, null, "/csv users.csv /nohdrs", "'/cols' parameter must be used too")]
        [InlineData(null, null, "/csv users.csv /cols Login,Foo,login", "unknown column 'Foo'")]
        [InlineData(null, null, "/csv users.csv /cols Login,Foo,login", "duplicit column 'login'")]
        [InlineData(null, null, "/csv users.csv /key ManagerID", "column 'ManagerID' can't be used in '/key'")]
        [InlineData(null, null, "/csv users.csv /key Foo", "unknown column 'Foo' in '/key'")]
        [InlineData(null, "Login,FullName\nanna,New,x\n", "/csv users.csv", "Line 2: bad number of columns")]
        [InlineData(null, "Login,FullName\nanna,New\n,X\n", "/csv users.csv", "Line 3: Empty value for key column 'Login'")]
        [InlineData(null, "ID,Login,FullName,ManagerID\n1,anna,New,\n2,bob,New,9\n", "/csv users.csv", "Line 3: 'ManagerID=9' not exists in CSV")]
        [InlineData("update tDb set Version='110'", null, "/csv users.csv", "Database is version 110, program requires version 111dev")]
        public void RefusesAndWritesNothing(string sql, string csv, string args, string expected)
        {
            // Each row names its expected refusal. The /cols row appears twice, so both of its
            // errors show in one run. The CSV rows show that one bad line refuses the whole file.
            if (sql != null) db.Sql(sql);
            // A row without its own CSV uses a valid two-line file, so its refusal comes from the
            // switches or the database.
            var r = Run(csv ?? "Login,FullName\nanna,New\n", args);
            // Every refusal, /help included, exits with code 1.
            Assert.Equal(1, r.Code);
            Assert.Contains(expected, r.Output);
            Assert.Equal("Old\nOld", db.Sql("select sPerson from tPerson where sPersonLogin in ('anna','bob')"));
        }

        // Records joined by '|', fields by ';'.
        [Theory]
        [InlineData("a,b\r\nc,d\n", "a;b|c;d")]
        [InlineData("\"x,y\",\"say \"\"hi\"\"\"\n,\n", "x,y;say \"hi\"|;")]
        [InlineData("\"l1\r\nl2\",z", "l1\r\nl2;z")]
        [InlineData("", "")]
        public void CsvReaderRules(string content, string expected)
        {
            // CRLF and LF both end a record, and quotes keep commas and doubled quotes. ',' gives
            // two empty fields, a quoted CRLF stays inside its field, the last record needs no
            // newline, and an empty file gives no records.
            string path = Path.Combine(dir, "r.csv");
            File.WriteAllText(path, content);
            var records = new List<string>();
            using (var reader = new CSVReader(path, Encoding.UTF8))
            {
                for (string[] fields; (fields = reader.GetCSVLine()) != null;)
                    records.Add(string.Join(";", fields));
                // Once the end is reached, a further call still returns null.
                Assert.Null(reader.GetCSVLine());
            }
            Assert.Equal(expected, string.Join("|", records));
        }

        [Fact]
        public void CsvReaderRefusesUnterminatedQuote()
        {
            string path = Path.Combine(dir, "r.csv");
            File.WriteAllText(path, "a,b\n\"open,c\n");
            using (var reader = new CSVReader(path, Encoding.UTF8))
            {
                // The complete first record is returned; the open quote then runs to the end of
                // the file and throws CSVReaderException.
                Assert.Equal(new[] { "a", "b" }, reader.GetCSVLine());
                Assert.Throws<CSVReaderException>(() => reader.GetCSVLine());
            }
        }
    }
}
