extern alias Mimerex003;
using System;
using Microsoft.Data.SqlClient;
using Mimerex.ImportAD;
using Mimerex.ImportAD.Util;

namespace ImportADUserMap
{
    /// <summary>
    /// Example of the caller's part of part 004's command line:
    /// ImportADUserMap.exe -conn "connection string" [-usermap Target=Property ...]
    /// Exit codes: 3 bad command line, 1 wrong database version, 2 usermap refused, 0 accepted.
    /// </summary>
    class Program
    {
        const int Conn = 0, UserMap = 1;

        static int Main(string[] args)
        {
            var cmdLine = new CmdLine();
            cmdLine.AddParam("conn", Conn);
            cmdLine.AddMapParam(UserMap);
            try
            {
                cmdLine.Parse(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 3;
            }
            if (!cmdLine.IsPresent(Conn))
            {
                Console.WriteLine("Error: Missing parameter 'conn'");
                return 3;
            }

            // Part 003 (aliased: part 001, referenced by 004, has a Mimerex.GarteMex of its own).
            using (var con = new SqlConnection(cmdLine.GetStringValue(Conn)))
            {
                con.Open();
                if (!Mimerex003::Mimerex.GarteMex.CheckDbVersion(con, out string errMsg))
                {
                    Console.WriteLine(errMsg);
                    return 1;
                }
            }

            Db.ConnectionString = cmdLine.GetStringValue(Conn);
            foreach (var entry in CmdLine.MapCmdLineParameter.OverrideMap)
                Console.WriteLine("{0} = {1} ({2})", entry.Key, entry.Value.Value, entry.Value.IsStatic ? "static" : "AD attribute");
            if (!cmdLine[UserMap].CheckValues())
            {
                Console.WriteLine("Error: usermap names a property the database does not have");
                return 2;
            }
            Console.WriteLine("usermap OK");
            return 0;
        }
    }
}
