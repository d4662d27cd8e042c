/*
 * Gives null for DBNull.Value and returns every other value unchanged.
 */
using System;

namespace Mimerex.Global
{
    public static class Db
    {
        public static object DBNullToNull(object Value)
        {
            return (Value == DBNull.Value) ? null : Value;
        }
    }
}
