/*
 * Names the eleven command-line parameters of the CSV user import by passing each name to AddParam
 * with its CmdParam member as the number, and lets callers read a parameter back by that member.
 */
namespace Mimerex.ImportUsersCsv
{
    class CmdLine : Mimerex.CmdLine
    {
        public CmdLine()
        {
            AddParam("csv", (int)CmdParam.csv);
            AddParam("db", (int)CmdParam.db);
            AddParam("server", (int)CmdParam.server);
            AddParam("con", (int)CmdParam.con);
            AddParam("cols", (int)CmdParam.cols);
            AddParam("key", (int)CmdParam.key);
            AddParam("nohdrs", (int)CmdParam.nohdrs);
            AddParam("add", (int)CmdParam.add);
            AddParam("remove", (int)CmdParam.remove);
            AddParam("help", (int)CmdParam.help);
            AddParam("utcdate", (int)CmdParam.utcdate);
        }

        public new CmdLineParameter this[CmdParam cmdParam] => base[(int)cmdParam];
    }
}
