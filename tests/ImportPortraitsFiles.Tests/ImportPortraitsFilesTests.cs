/*
 * Runs the portrait import program under Mono against a fresh test database and a temporary folder
 * of generated JPEGs. It then checks the exit code, the output, and which tPerson rows got a
 * portrait whose stored SHA-1 hash matches it. Pictures come from Picture, runs go through Run or
 * RunOnDb, and results are read back with Portraits.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ImportPortraitsFiles;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// xUnit makes one instance per test, so each test has its own database and folder, and Dispose
    /// removes both afterwards.
    /// </summary>
    public class ImportPortraitsFilesTests : IDisposable
    {
        readonly TestDb db = new TestDb();
        readonly string dir = Path.Combine(Path.GetTempPath(), "portraits_" + Guid.NewGuid().ToString("N"));
        static readonly string Exe = TestDb.Exe("001_ImportPortraitsFiles", "ImportPortraitsFiles");

        public ImportPortraitsFilesTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "photos"));
            // The four persons have a domain login only, a SamAccountName only, a hidden flag and
            // a removal date.
            db.Sql(@"insert into tPerson (sPerson, sPersonLogin, SamAccountName, sPersonEmail, Email2, bHidden, dPersonRemoved) values
                ('Jan Smith', 'DOM\\jsmith', null, 'jan@example.org', null, 0, null),
                ('Jo Doe', null, 'jdoe', null, 'jo@example.org', 0, null),
                ('Hidden', null, 'hidden', 'hidden@example.org', null, 1, null),
                ('Removed', null, 'gone', 'gone@example.org', null, 0, utc_timestamp())");
        }

        public void Dispose()
        {
            db.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes an 8x8 one-colour JPEG under photos, creating subfolders; a new colour changes
        /// the bytes and so the hash.
        /// </summary>
        void Picture(string relative, Color color)
        {
            string path = Path.Combine(dir, "photos", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bmp = new Bitmap(8, 8))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(path, ImageFormat.Jpeg);
            }
        }

        (int Code, string Output) Run(params string[] args) => TestDb.Mono(Exe, dir, args);

        (int Code, string Output) RunOnDb(params string[] args) =>
            Run(new[] { "/server", "localhost", "/db", db.Name, "/path", "photos" }.Concat(args).ToArray());

        // Who has a portrait: login, and whether the stored hash is the SHA-1 of the stored JPEG.
        string Portraits() => db.Sql(@"select sPerson, hex(left(PersonPortrait, 2)), upper(sha1(PersonPortrait)) = PersonPortraitHash
            from tPerson where PersonPortrait is not null order by iPersonId");

        [Fact]
        public void ImportsByLoginAndWritesOnlyChangedPictures()
        {
            // DOM/jsmith.jpg matches the login DOM\jsmith, DOM/jdoe.jpg matches the SamAccountName
            // jdoe, and nobody.jpg matches no one.
            Picture("DOM/jsmith.jpg", Color.Red);
            Picture("DOM/jdoe.jpg", Color.Green);
            Picture("DOM/nobody.jpg", Color.Blue);
            Picture("DOM/hidden.jpg", Color.Blue);

            Assert.Equal(0, RunOnDb().Code);
            // FFD8 is the JPEG start marker; the hidden person is still imported in login mode.
            Assert.Equal("Jan Smith\tFFD8\t1\nJo Doe\tFFD8\t1\nHidden\tFFD8\t1", Portraits());

            // Same files: the hash check leaves the rows alone.
            db.Sql("update tPerson set PersonPortrait = 'kept' where PersonPortrait is not null");
            // 'kept' no longer matches PersonPortraitHash, yet the rows stay: the program compares
            // the file's hash with the stored hash, not with the stored bytes.
            Assert.Equal(0, RunOnDb().Code);
            Assert.Equal("3", db.Sql("select count(*) from tPerson where PersonPortrait = 'kept'"));

            // A changed picture is written again.
            Picture("DOM/jdoe.jpg", Color.Yellow);
            Assert.Equal(0, RunOnDb().Code);
            // Only the recoloured file is written again.
            Assert.Equal("Jan Smith\tkept\nJo Doe\tFFD8", db.Sql("select sPerson, if(PersonPortrait = 'kept', 'kept', hex(left(PersonPortrait, 2))) from tPerson where sPerson like 'J%'"));
        }

        /// <summary>
        /// With /email the file name is the address, matched on sPersonEmail or Email2; hidden and
        /// removed persons get no portrait in this mode.
        /// </summary>
        [Fact]
        public void ImportsByEmailButNotHiddenOrRemovedPersons()
        {
            Picture("jan@example.org.jpg", Color.Red);
            Picture("jo@example.org.jpg", Color.Green);
            Picture("hidden@example.org.jpg", Color.Blue);
            Picture("gone@example.org.jpg", Color.Blue);

            Assert.Equal(0, RunOnDb("/email").Code);
            Assert.Equal("Jan Smith\tFFD8\t1\nJo Doe\tFFD8\t1", Portraits());
        }

        [Fact]
        public void ConnectionStringSwitch()
        {
            Picture("DOM/jsmith.jpg", Color.Red);
            Assert.Equal(0, Run("/conn", db.ConnectionString, "/path", "photos").Code);
            Assert.Equal("Jan Smith\tFFD8\t1", Portraits());
        }

        [Fact]
        public void CorruptedPictureIsReportedAndSkipped()
        {
            Picture("DOM/jsmith.jpg", Color.Red);
            Directory.CreateDirectory(Path.Combine(dir, "photos", "DOM"));
            File.WriteAllText(Path.Combine(dir, "photos", "DOM", "jdoe.jpg"), "not a picture");

            var r = RunOnDb();
            // A corrupted file is reported by its relative path and skipped without failing the
            // run.
            Assert.Equal(0, r.Code);
            Assert.Contains("DOM/jdoe.jpg is probably corrupted", r.Output);
            Assert.Equal("Jan Smith\tFFD8\t1", Portraits());
        }

        /// <summary>
        /// Exit codes are 3 for no arguments (help) or an unknown switch, 2 without /path, and 1
        /// without /server or /conn; the first row passes an empty args.
        /// </summary>
        [Theory]
        [InlineData(3, "HELP:")]
        [InlineData(3, "Error: unknown parameter 'nonsense'", "/nonsense")]
        [InlineData(2, "Error: Missing parameter 'path'", "/server", "localhost", "/db", "x")]
        [InlineData(1, "Error: Missing parameter 'conn'", "/path", "photos", "/db", "x")]
        public void CommandLineErrors(int code, string message, params string[] args)
        {
            var r = Run(args);
            Assert.Equal(code, r.Code);
            Assert.Contains(message, r.Output);
        }

        [Fact]
        public void OtherDatabaseVersionWritesNothing()
        {
            Picture("DOM/jsmith.jpg", Color.Red);
            // Any version but 111dev stops the run with code 1 before anything is written.
            db.Sql("update tDb set Version = '110'");
            var r = RunOnDb();
            Assert.Equal(1, r.Code);
            Assert.Contains("Error: Database is version 110, program requires version 111dev", r.Output);
            Assert.Equal("", Portraits());
        }

        [Fact]
        public void PersonRules()
        {
            // An empty domain gives the bare name as the login.
            Assert.Equal("DOM\\jsmith", new Person("DOM", "jsmith", "x").Login);
            Assert.Equal("jsmith", new Person("", "jsmith", "x").Login);

            var p = new Person("a@b", "x");
            Assert.Equal("", p.Hash);
            Assert.False(p.IsHashEqual(null));
            p.Portrait = new byte[] { 1, 2, 3 };
            // Hash is the upper-case hex SHA-1 of Portrait, the form the Portraits query compares
            // against; a null Portrait empties it, and IsHashEqual(null) stays false.
            Assert.Equal("7037807198C22A7D2B0807371D763779A84FDFCF", p.Hash);
            Assert.True(p.IsHashEqual("7037807198C22A7D2B0807371D763779A84FDFCF"));
            p.Portrait = null;
            Assert.Equal("", p.Hash);
            Assert.False(p.IsHashEqual(null));
        }
    }
}
