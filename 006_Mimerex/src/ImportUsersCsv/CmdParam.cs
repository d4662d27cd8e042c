namespace Mimerex.ImportUsersCsv
{
    /// <summary>
    /// Command line parameters for MimerexTool that imports or synchronize users
    /// from CSV file into the database.
    ///
    /// </summary>
    public enum CmdParam
    {
        /// <summary>
        /// Path to the CSV file with users.
        /// </summary>
        csv = 0,

        /// <summary>
        /// MIMEREX database.
        /// </summary>
        db,

        /// <summary>
        /// Server where MIMEREX database is running.
        /// </summary>
        server,

        /// <summary>
        /// Connection string to MIMEREX database. This parameter can be used instead of the
        /// <see cref="server"/> and <see cref="db"/> parameters.
        /// </summary>
        con,

        /// <summary>
        /// Comma separated or json array string that specifies which column of CSV file should be
        /// imported to which MIMEREX user property.
        /// </summary>
        cols,

        /// <summary>
        /// CSV column name or index that should be used as a key in the special sync logic when
        /// some CSV records are missing in database. If key column is mapped in columns attribute
        /// then it will be used to search for the corresponding user object. If the user already
        /// exists then it would be updated with new CSV record. If the user does not exist then
        /// new user will be added. So synchronization from CSV is implemented.
        /// </summary>
        key,

        /// <summary>
        /// CSV file doesn't contain headers. Columns must be specified by indexes: 0,1,2.
        /// </summary>
        nohdrs,
        /// <summary>
        /// Users from the CSV file that are not in the database are added.
        /// </summary>
        add,

        /// <summary>
        /// If users are already in database, then the ImportUsersCsv deletes
        /// all existing users not found in CSV file.
        /// </summary>
        remove,
        /// <summary>
        /// Used to print help.
        /// </summary>
        help,
        /// <summary>
        /// Dates (date of lost domain account, date of expiration domain account, date of password changed, date of last logon in domain, date of set HW security group)
        /// are imported as local date and corresponding UTC date is stored in database. 
        /// Utcdate parameter is used to import date as UTC date which is stored in database.
        /// </summary>
        utcdate,

    	/// <summary>
    	/// Count must stay the last member. Because csv starts at 0 and every later member takes
    	/// the next value, Count equals the number of parameters above it: here eleven, csv through
    	/// utcdate (0 to 10), so Count is 11. New parameters must be added before Count, and no
    	/// explicit value may be given to them. Otherwise Count stops matching the number of
    	/// parameters, and any array sized or loop bounded by Count would miss or overrun entries.
    	/// </summary>
    	Count
    }
}
