/*
 * Names the ten command-line parameters of the SharePoint portrait import by passing each name to
 * AddParam with its CmdParam member as the number, and lets callers read a parameter back by that
 * member.
 */
using Mimerex.ImportPortraitsFiles.Util;

namespace ImportPortraits
{
    public enum CmdParam
    {
        conn, server, db, portalUrl, wait, progress, office365, username, password, log
    }

    class CmdLineSP : CmdLine
    {
        public CmdLineSP()
        {
            AddParam("conn", (int)CmdParam.conn);
            AddParam("server", (int)CmdParam.server);
            AddParam("db", (int)CmdParam.db);
            AddParam("portalUrl", (int)CmdParam.portalUrl);
            AddParam("wait", (int)CmdParam.wait);
            AddParam("progress", (int)CmdParam.progress);
            AddParam("office365", (int)CmdParam.office365);
            AddParam("username", (int)CmdParam.username);
            AddParam("password", (int)CmdParam.password);
            AddParam("log", (int)CmdParam.log);
        }
        /// <summary>
        /// Casts the member to the same int that the constructor passed to AddParam with its name.
        /// </summary>
        public CmdLineParameter this[CmdParam cmdParam]
        {
            get { return base[(int)cmdParam]; }
        }
    }
}
