/*
 * Describes one column the import can take from a CSV: its numeric id, the name used for its
 * temp-table column and SQL parameter (idName), the tPerson column or columns it maps to, and its
 * SQL type and length. Built-in columns are identified by an AcId value, while custom ones carry
 * 100 plus their database id. WhereCondition turns a definition into the join predicate between
 * the import row i and a person p.
 */
using System;
using System.Data;
using System.Resources;
using Microsoft.Data.SqlClient;

using Mimerex;

namespace Mimerex.ImportUsersCsv
{
    class MimerexCol
    {
        public enum AcId
        {
            ID
            , FullName
            , Login
            , Email
            , Phone
            , Mobile
            , Office
            , Department
            , JobTitle
            , Pswd
            , IsAccountDisabled
            , Company
            , OtherContacts
            , Notes
            , City
            , ManagerID
            , PersonalNumber
            , DelegateID
            , OutOfOfficeSinceDate
            , OutOfOfficeUntilDate
            , LocaleID
            , FirstName
            , LastName
            , TimeZone
            , AdGUID
            , IsHidden
            , IsShared
            , Country
            , CountryAbbr
            , CountryCode
            , AdPath
            , AdSID
            , PreferredLang
            , CustomColumn
        }

        /// <summary>
        /// A len of -1 (the default) or 0 means no explicit size: the temp table then uses
        /// nvarchar(max) and the parameter is added unsized.
        /// </summary>
        public SqlDbType type;
        public int len;
        public int id;
        public AcId innerId;
        public string idName;
        public string sqlname;
        public string sqlname2;
        public string desc;

        public MimerexCol(AcId _id, string _desc, string _sqlname, SqlDbType _type)
        {
            id = (int)_id;
            idName = _id.ToString();
            innerId = _id;
            desc=_desc;
            sqlname = _sqlname;
            type = _type;
            len = -1;
        }
        public MimerexCol(AcId _id, string _desc, string _sqlname, SqlDbType _type, int _len, string _sqlname2 = null)
        {
            id = (int)_id;
            idName = _id.ToString();
            innerId = _id;
            desc=_desc;
            sqlname = _sqlname;
            type = _type;
            len = _len;
            sqlname2 = _sqlname2;
        }
        public MimerexCol(AcId _id, string _sqlname, SqlDbType _type)
        {
            id = (int)_id;
            idName = _id.ToString();
            innerId = _id;
            desc = _id.ToString();
            sqlname = _sqlname;
            type = _type;
            len = -1;
        }
        public MimerexCol(AcId _id, string _sqlname, SqlDbType _type, int _len)
        {
            id = (int)_id;
            idName = _id.ToString();
            innerId = _id;
            desc = _id.ToString();
            sqlname = _sqlname;
            type = _type;
            len = _len;
        }
        /// <summary>
        /// Custom column: database id 7 gives id 107, above the AcId values 0 to 33. idName equals
        /// sqlname, so the temp column and the parameter are both named after it.
        /// </summary>
        public MimerexCol(int _id, string _desc, string _sqlname, SqlDbType _type, int _len)
        {
            id = 100+_id;
            idName = _sqlname;
            innerId = AcId.CustomColumn;
            desc = _desc;
            sqlname = _sqlname;
            type = _type;
            len = _len;
        }

        /// <summary>
        /// For Login this yields (i.[Login]=p.sPersonLogin or i.[Login]=p.SamAccountName); without
        /// sqlname2 only the first comparison is emitted.
        /// </summary>
        public string WhereCondition =>
            string.Format("(i.[{0}]=p.{1}{2})", idName, sqlname, string.IsNullOrEmpty(sqlname2) ? "" : string.Format(" or i.[{0}]=p.{1}", idName, sqlname2));
    }
}
