/*
 * Runs the SharePoint portrait import end to end. Each test starts a SharePoint site process on a
 * free port, fed by a users file and generated pictures, and copies the program beside it with its
 * config pointed at that site. The program then runs against a test database. Results are compared
 * per person as hex portrait plus SHA-1, computed from the picture files by Site.Portrait.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// Part 005 run as a user would, under Mono, against the stand-in SharePoint site (stubs/SharePoint)
    /// started on a free port. On the site: jsmith, bob, carol and eve, each with a picture made here.
    /// In the database: John (found by login DOM\jsmith), Bob (by e-mail), Carol (by her second
    /// e-mail) and Dave (not on the site).
    /// </summary>
    public class ImportPortraitsSharepointTests
    {
        /// <summary>
        /// Owns a temp folder, the site process and a copy of the program; Dispose stops the
        /// process before deleting the folder.
        /// </summary>
        sealed class Site : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "sp005_" + Guid.NewGuid().ToString("N"));
            public readonly string Url, Exe;
            readonly Process process;

            public Site(string mode)
            {
                Directory.CreateDirectory(Dir);
                var users = new[] { "jsmith;John Smith;john@x.test", "bob;Bob Brown;bob@x.test", "carol;Carol White;carol@x.test", "eve;Eve Green;eve@x.test" };
                // Each line reads DOM\login;name;e-mail;pw1;login.jpg, and the index gives each
                // user a different picture colour.
                File.WriteAllLines(Path.Combine(Dir, "users.txt"), users.Select((u, i) => "DOM\\" + u + ";pw1;" + Picture(u.Split(';')[0], i)));
                // Port 0 lets the system pick a free port; the listener is stopped at once so the
                // site process can bind that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                // the program beside the site, its App.config setting pointing the Office 365 sign-in at this site's token service
                string bin = Path.GetDirectoryName(TestDb.Exe("005_ImportPortraitsSharepoint", "ImportPortraitsSharepoint"));
                // Copying the whole build folder lets the config be edited without touching the
                // build output.
                foreach (string f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
                Exe = Path.Combine(Dir, "ImportPortraitsSharepoint.exe");
                File.WriteAllText(Exe + ".config", File.ReadAllText(Exe + ".config").Replace("http://127.0.0.1:8080/", Url));
                // The site gets the port, the users file and the sign-in mode; its working folder
                // is Dir, where users.txt and the pictures lie.
                process = Process.Start(new ProcessStartInfo("mono", "\"" + TestDb.Exe("stubs/SharePoint", "SharePointSite") + "\" " + port + " users.txt " + mode)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Dir });
                // Reading the first line blocks until the site has printed it, so the program is
                // not run before the site listens.
                process.StandardOutput.ReadLine(); // listening
            }

            string Picture(string name, int i)
            {
                using (var bitmap = new Bitmap(4, 4))
                {
                    // The colour comes from the index: user 0 gets (0, 200, 255) and user 3 gets
                    // (180, 200, 75).
                    using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(60 * i, 200, 255 - 60 * i));
                    bitmap.Save(Path.Combine(Dir, name + ".jpg"), ImageFormat.Jpeg);
                }
                return name + ".jpg";
            }

            /// <summary>The portrait and hash a person should have, as the import stores them: hex and SHA-1.</summary>
            public string Portrait(string picture)
            {
                // No picture maps to "-", the same marker the Portraits query gives a null
                // portrait.
                if (picture == null) return "-";
                byte[] bytes = File.ReadAllBytes(Path.Combine(Dir, picture + ".jpg"));
                // BitConverter gives upper-case pairs joined by dashes; removing the dashes yields
                // the same form that hex() returns in SQL.
                using (var sha1 = SHA1.Create())
                    return BitConverter.ToString(bytes).Replace("-", "") + " " + BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
            }

            /// <summary>
            /// Arguments are split on spaces after the placeholders are filled, so no argument can
            /// contain a space.
            /// </summary>
            public (int Code, string Output) Run(TestDb db, string args) =>
                TestDb.Mono(Exe, Dir, args.Replace("{db}", db.Name).Replace("{url}", Url).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

            public void Dispose()
            {
                // The site runs in Dir, so it is stopped and awaited before the folder is deleted.
                process.Kill();
                process.WaitForExit();
                Directory.Delete(Dir, true);
            }
        }

        /// <summary>
        /// The trailing space lets tests append more switches.
        /// </summary>
        const string Import = "/server localhost /db {db} /portalUrl {url} ";

        static TestDb Db()
        {
            var db = new TestDb();
            // This insert order is the iPersonId order Portraits reads back. John can only be
            // found by SamAccountName jsmith, since his e-mail differs from the site's.
            db.Sql(@"insert into tPerson (sPerson, SamAccountName, sPersonEmail, Email2) values
                ('John', 'jsmith', 'js@other.test', null), ('Bob', null, 'bob@x.test', null),
                ('Carol', 'cwhite', 'cw@other.test', 'carol@x.test'), ('Dave', 'dave', 'dave@x.test', null)");
            return db;
        }

        /// <summary>John, Bob, Carol, Dave: portrait in hex and hash, or "-".</summary>
        static string[] Portraits(TestDb db) =>
            db.Sql("select ifnull(concat(hex(PersonPortrait), ' ', PersonPortraitHash), '-') from tPerson where bPersonSystem = 0 order by iPersonId").Split('\n');

        [Fact]
        public void CurrentUserImportsOnceAndClearsAGonePicture()
        {
            using (var db = Db())
            using (var site = new Site("windows"))
            {
                // a site user with no e-mail is not matched to Dave by his empty second e-mail
                db.Sql("update tPerson set Email2 = '' where sPerson = 'Dave'");
                string users = Path.Combine(site.Dir, "users.txt");
                // The extra user has an empty e-mail field and no person of its own; Dave's
                // portrait staying "-" shows the empty value matched nobody.
                File.AppendAllText(users, "DOM\\ann;Ann Grey;;pw1;jsmith.jpg\n");
                var r = site.Run(db, Import);
                // A clean run prints nothing and exits 0.
                Assert.Equal((0, ""), (r.Code, r.Output.Trim()));
                Assert.Equal(new[] { site.Portrait("jsmith"), site.Portrait("bob"), site.Portrait("carol"), "-" }, Portraits(db));

                // the same hash: John's portrait is not rewritten; Bob's picture is gone: cleared;
                // Carol's profile can't be read: her portrait stays
                db.Sql("update tPerson set PersonPortrait = 0x00 where sPerson = 'John'");
                // Emptying bob.jpg leaves Bob without a picture on the site, and Carol's line
                // gains a sixth field, 'no profile'.
                File.WriteAllText(users, File.ReadAllText(users).Replace("bob.jpg", "").Replace("carol.jpg", "carol.jpg;no profile"));
                Assert.Equal(0, site.Run(db, Import).Code);
                // John keeps the 00 byte with the picture's hash because the stored hash still
                // matches, while Bob's portrait and hash are both null, shown as "-".
                Assert.Equal(new[] { "00 " + site.Portrait("jsmith").Split(' ')[1], "-", site.Portrait("carol"), "-" }, Portraits(db));
            }
        }

        /// <summary>
        /// Each mode names the sign-in the site accepts; each row either signs in with that method
        /// or gives a wrong password.
        /// </summary>
        [Theory]
        [InlineData("forms", "/username DOM\\jsmith /password pw1")]
        [InlineData("forms", "/username DOM\\jsmith /password bad")]
        [InlineData("unknown", "/username DOM\\jsmith /password pw1")] // every sign-in in turn: the list and the pictures through Login
        [InlineData("unknown-windows", "")] // the current user, the first sign-in tried
        [InlineData("office365", "/office365 /username john@x.test /password pw1")]
        [InlineData("office365", "/office365 /username john@x.test /password bad")]
        public void SignInImportsOrRefusesAWrongPassword(string mode, string args)
        {
            using (var db = Db())
            using (var site = new Site(mode))
            {
                var r = site.Run(db, Import + args);
                // ok is false only for rows ending in 'bad': the program then prints the refusal
                // but still exits 0, and no portrait is written.
                bool ok = !args.EndsWith("bad");
                Assert.Equal((0, ok ? "" : "Username or password is not correct."), (r.Code, r.Output.Trim()));
                Assert.Equal(ok ? new[] { site.Portrait("jsmith"), site.Portrait("bob"), site.Portrait("carol"), "-" } : new[] { "-", "-", "-", "-" }, Portraits(db));
            }
        }

        [Fact]
        public void LogAndProgress()
        {
            using (var db = Db())
            using (var site = new Site("windows"))
            {
                var r = site.Run(db, Import + "/log import.log /progress");
                // Progress is printed without separators, in steps of 25, ending at 100%.
                Assert.Equal((0, "0%25%50%75%100%"), (r.Code, r.Output.Trim()));
                string[] log = File.ReadAllLines(Path.Combine(site.Dir, "import.log"));
                // The first log line holds a bracketed timestamp, then the full name of Main.
                Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\]-\[ImportPortraitsSharepoint\.Program\.Main\]: App started\.$", log[0]);
                // There are three updates, one for each person matched to a site user; eve has no
                // person and Dave has no site user.
                Assert.Equal(3, log.Count(l => l.EndsWith("User picture updated")));
            }
        }

        /// <summary>
        /// Every case runs against a site that accepts only the current user, and none writes a
        /// portrait. Codes 3, 2 and 1 mark usage and database errors, while sign-in and URL
        /// problems still exit 0.
        /// </summary>
        [Theory]
        [InlineData("", null, 3, "without params")]
        [InlineData("/server localhost /db {db}", null, 2, "Error: Missing parameter 'portalUrl'")]
        [InlineData("/portalUrl {url}", null, 1, "Error: Missing parameter 'db'")]
        [InlineData(Import, "update tDb set Version = '110'", 1, "Error: Database is version 110, program requires version 111dev")]
        [InlineData(Import + "/username DOM\\jsmith /password pw1", null, 0, "Server supports only \"current user\" authentication.")]
        [InlineData("/server localhost /db {db} /portalUrl {url}nosite", null, 0, "Your portal URL is probably wrong. Check for typing errors and run it again.")]
        [InlineData(Import + "/office365", null, 0, "Office365 doesn't support \"current user\" authentication. It's probably not an Office365 server.")]
        public void ErrorsAgainstACurrentUserSite(string args, string sql, int code, string message)
        {
            using (var db = Db())
            using (var site = new Site("windows"))
            {
                if (sql != null) db.Sql(sql);
                var r = site.Run(db, args);
                Assert.Equal(code, r.Code);
                // StartsWith lets the message be followed by more detail.
                Assert.StartsWith(message, r.Output.Trim());
                Assert.Equal(new[] { "-", "-", "-", "-" }, Portraits(db));
            }
        }
    }
}
