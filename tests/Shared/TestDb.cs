using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Mimerex.Tests
{
    /// <summary>
    /// A fresh MariaDB database made from stubs/db/mimerex.sql for one test, dropped at the end,
    /// and the helpers that run the programs under Mono as a user would.
    /// </summary>
    public sealed class TestDb : IDisposable
    {
        public readonly string Name = "mimerex_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public TestDb()
        {
            Mysql(null, "create database " + Name);
            Mysql(Name, File.ReadAllText(Repo("stubs/db/mimerex.sql")));
        }

        public string ConnectionString => "Data Source=localhost;Initial Catalog=" + Name + ";Integrated Security=True";

        /// <summary>Runs SQL through the mysql client; the rows come back tab-separated, one a line.</summary>
        public string Sql(string sql) => Mysql(Name, sql).Trim();

        public void Dispose() => Mysql(null, "drop database if exists " + Name);

        static string Mysql(string db, string sql)
        {
            var r = Run("mysql", "-N -B" + (db == null ? "" : " " + db), sql);
            if (r.Code != 0) throw new InvalidOperationException("mysql: " + r.Output);
            return r.Output;
        }

        /// <summary>The repository's root, found upwards from the test's folder.</summary>
        public static string Repo(string relative)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Mimerex.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, relative);
        }

        /// <summary>A program of the suite as built in this configuration, e.g. Exe("001_ImportPortraitsFiles", "ImportPortraitsFiles").</summary>
        public static string Exe(string part, string name)
        {
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            return Repo(Path.Combine(part, "bin", configuration, "net48", name + ".exe"));
        }

        /// <summary>Runs a program under Mono in the folder given, with no input; stdout and stderr together.</summary>
        public static (int Code, string Output) Mono(string exe, string workDir, params string[] args) =>
            Run("mono", Quote(new[] { exe }.Concat(args)), null, workDir);

        static string Quote(System.Collections.Generic.IEnumerable<string> args) =>
            string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));

        static (int Code, string Output) Run(string file, string args, string input, string workDir = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, WorkingDirectory = workDir ?? Environment.CurrentDirectory,
            };
            psi.EnvironmentVariables["TERM"] = "dumb";
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input ?? "");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}
