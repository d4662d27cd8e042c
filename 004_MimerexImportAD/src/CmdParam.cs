/*
 * Numbers the command-line options from zero upward in declared order, so each option has an
 * integer that can key a CmdLine parameter.
 */
using Mimerex.ImportAD.Util;
using ImportPortraitsFiles;
using System;

namespace Mimerex.ImportAD
{
    enum CmdParam
    {
        AdPath = 0,
        Db,
        Server,
        Conn,
        Help,
        Progress,
        Users,
        Objects,
        UserMap,
        Wait,
        Login,
        Pswd,
        Log,
        ObjectParentId,
        NoPortraits,
        DateTimeFormat,
    }
}
