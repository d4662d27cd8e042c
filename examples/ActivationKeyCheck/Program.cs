using System;
using Microsoft.Data.SqlClient;
using Mimerex.ActivationKey;

// Usage: ActivationKeyCheck <key | connection string> <module number>...
// Loads the key (from tDb when given a connection string) and prints each module's check.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ActivationKeyCheck <key | Data Source=...;Initial Catalog=...> <module number>...");
            return 2;
        }

        var key = new ActivationKey();
        try
        {
            if (args[0].StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                using (var con = new SqlConnection(args[0])) { con.Open(); key.LoadKey(con); }
            else key.LoadKey(args[0]);
        }
        catch (ActivationKeyException) { Console.WriteLine("Key refused."); }

        int refused = 0;
        for (int i = 1; i < args.Length; i++)
        {
            try { key.CheckModuleValidityEx(int.Parse(args[i])); Console.WriteLine(args[i] + ": valid"); }
            catch (ActivationKeyException e) { Console.WriteLine(args[i] + ": " + e.Message); refused++; }
        }
        return refused == 0 ? 0 : 1;
    }
}
