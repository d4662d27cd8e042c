/*
 * Reads the legacy key form "company/key". Parse turns the key characters into bytes, undoes a
 * chained subtraction and a scrambling that depends on the company text, and checks a sum byte;
 * the bytes left become the inner Key text. Load reads the license type, count and dates from Key,
 * and Check derives ExtState from those dates. Initialize runs the three in that order, since each
 * reads properties set by the one before. ActivationKey.LoadOldKeys turns the results into license
 * modules.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using Mimerex.Global;

namespace Mimerex.ActivationKey
{
    public class ActivationKeyOld
    {
        public class ExpiredActivationKeyException : Exception
        {
            public DateTime ValidUntil;

            public ExpiredActivationKeyException(DateTime validUntil)
                : base()
            {
                ValidUntil = validUntil;
            }
        }

        private const int MinKeyLength = 5;
        private const int MaxKeyLength = 16;
        private const int MinCompanyLength = 6;
        /// <summary>
        /// Shifts letters so that A decodes to 10, after the digits 0 to 9. It also seeds the
        /// chained subtraction and is added to every company byte.
        /// </summary>
        private const int Param = 10;

        public enum MimerexPart { Unknown = 0, AM = 1, SD = 2, WebApp = 5 };
        public enum LicenseType { None = 0, Helpdesk_Usr = 1, Helpdesk_Solvers = 2,
            Asset = 5,
            ServiceDesk_Usr = 6, ServiceDesk_Solvers = 7
        };
        public enum LicenseState { Invalid = 0, Valid = 1 };
        public enum ExtLicState { Normal = 0, Expired = 1, Old = 2, Over = 3, Trial = 4 };

        public ActivationKeyOld()
        {
        }

        public ActivationKeyOld(string activationKey)
        {
            Initialize(activationKey);
        }

        /// <summary>
        /// Only AM and SD have a source table. A missing or NULL value reaches Parse as null and
        /// fails there with ArgumentException.
        /// </summary>
        public ActivationKeyOld(SqlConnection con, SqlTransaction tran, MimerexPart part)
        {
            string ActKey = null;
            using (SqlCommand cmd = new SqlCommand("", con, tran))
            {
                switch (part)
                {
                    case MimerexPart.AM: cmd.CommandText = "select txtActivation from tblVersion"; break;
                    case MimerexPart.SD: cmd.CommandText = "select sDbActivation from tDb"; break;
                    default: throw new ArgumentException("part");
                }
                ActKey = (string)(Db.DBNullToNull(cmd.ExecuteScalar()));
            }

            Initialize(ActKey);
        }

        protected void Initialize(string activationKey)
        {
            Content = activationKey;
            Parse(activationKey);
            Load();
            Check();
        }

        private void Check()
        {
            // ValidUntil is the first day of its month, so a time-limited key counts as expired
            // from the start of that day.
            if (ValidUntil != DateTime.MinValue && ValidUntil < DateTime.Now)
            {
                ExtState = ExtLicState.Expired;
                return;
            }

            // A permanent key is Old when its purchase month lies more than a year before the
            // build time of the assembly.
            DateTime DateLimit = Modules.LicenseModule.GetCompileDateByLinkerTimestamp().AddYears(-1);
            if (Purchased != DateTime.MinValue && Purchased < DateLimit)
            {
                ExtState = ExtLicState.Old;
                return;
            }

            ExtState = ExtLicState.Normal;
        }

        private void Load()
        {
            int TypeLength;
            // Key is a type prefix, then digits for Count, then '-' for time-limited or '/' for
            // permanent, then four MMYY digits. An optional 'L' with another MMYY sets SwLibUntil.
            // For example "SDU25-" gives ServiceDesk_Usr, part SD and Count 25.
            if (Key.StartsWith("HdU") || Key.StartsWith("HDU"))
            {
                Type = LicenseType.Helpdesk_Usr;
                Part = MimerexPart.SD;
                TypeLength = 3;
            }
            else if (Key.StartsWith("HdS") || Key.StartsWith("HDS"))
            {
                Type = LicenseType.Helpdesk_Solvers;
                Part = MimerexPart.SD;
                TypeLength = 3;
            }
            else if (Key.StartsWith("Ent"))
            {
                Type = LicenseType.Asset;
                Part = MimerexPart.AM;
                TypeLength = 3;
            }
            else if (Key.StartsWith("SDU"))
            {
                Type = LicenseType.ServiceDesk_Usr;
                Part = MimerexPart.SD;
                TypeLength = 3;
            }
            else if (Key.StartsWith("SDS"))
            {
                Type = LicenseType.ServiceDesk_Solvers;
                Part = MimerexPart.SD;
                TypeLength = 3;
            }
            else throw new ArgumentException("Key");

            string restOfKey = Key.Substring(TypeLength);
            int optional = 0;

            // jedině velikost je povinná
            for (optional = 0; optional < restOfKey.Length && Char.IsDigit(restOfKey[optional]); optional++) ;
            // With no digits, Int32.Parse gets an empty string and throws. If the text ends right
            // after the digits, the separator test throws IndexOutOfRangeException.
            Count = Int32.Parse(restOfKey.Substring(0, optional));

            if (restOfKey[optional] == '-') TimeLimited = true;
            else if (restOfKey[optional] == '/') TimeLimited = false;
            else throw new ArgumentException("Key");
            optional++;

            Int32 i; // dummy pro tryParse
            // Checks only that four numeric characters follow. A month outside 1 to 12 fails in
            // the DateTime constructor below.
            if (!Int32.TryParse(restOfKey.Substring(optional, 4), out i))
                throw new ArgumentException("Key");

            // The first two digits are the month, the last two are added to 2000, and the day is
            // always 1.
            if (TimeLimited)
                ValidUntil = new DateTime(2000 + Int32.Parse(restOfKey.Substring(optional + 2, 2)),
                                            Int32.Parse(restOfKey.Substring(optional, 2)), 1);
            else
                Purchased = new DateTime(2000 + Int32.Parse(restOfKey.Substring(optional + 2, 2)),
                                            Int32.Parse(restOfKey.Substring(optional, 2)), 1);
            optional += 4;

            // Anything after the date must start with 'L' followed by MMYY; characters after that
            // are not examined.
            if (optional < restOfKey.Length)
            {
                if (restOfKey[optional] == 'L')
                    SwLibUntil = new DateTime(2000 + Int32.Parse(restOfKey.Substring(optional + 3, 2)),
                                                Int32.Parse(restOfKey.Substring(optional + 1, 2)), 1);
                else throw new ArgumentException("Key");
            }
            State = LicenseState.Valid;
        }

        private void Parse(string activationKey)
        {
            if (string.IsNullOrEmpty(activationKey))
                throw new ArgumentException("activationKey");

            // State stays Invalid and the dates stay MinValue until Load completes.
            Type = LicenseType.None;
            State = LicenseState.Invalid;
            Purchased = DateTime.MinValue;
            SwLibUntil = DateTime.MinValue;
            ValidUntil = DateTime.MinValue;

            // nutný klíč v podobě Jméno/klíč
            string[] keyParts = activationKey.Split('/');
            Company = keyParts[0];
            string key = keyParts[1];

            try
            {
                if (Company.Length < MinCompanyLength)
                    throw new ArgumentException("activationKey");

                if (key.Length < MinKeyLength)
                    throw new ArgumentException("activationKey");

                // Each character adds five bits at bit offset i*5, low bits first. 17 bytes hold
                // up to 26 characters; a longer key overruns K and ends in the catch.
                Byte[] K = new Byte[17];

                for (int i = 0; i < key.Length; i++)
                {
                    char c = Char.ToUpper(key[i]);

                    Byte v;
                    if (Char.IsDigit(c))
                        v = (byte)(c - '0');
                    else
                    {
                        v = (byte)(c - 'A' + Param); // parsování / spracovaní
                        // Letters A to V give 10 to 31. Characters below 'A' either give less than
                        // 10 or wrap past 0x20, so both tests reject them.
                        if (v < Param || v >= 0x20)
                            throw new Exception();
                    }

                    // Example: the third character (i = 2) starts at bit 10, so it goes into K[1]
                    // shifted by 2, and bits above 8 spill into K[2].
                    int sx = (v << ((i * 5) % 8));

                    int ix = (i * 5 / 8);
                    K[ix] |= (byte)(sx & 0xFF);
                    K[ix + 1] |= (Byte)((sx >> 8) & 0xFF);
                }

                // Only whole bytes count: 16 characters give 80 bits, which is 10 bytes, the last
                // being the sum byte.
                int keyLength = (key.Length * 5) / 8;
                Byte m = Param;
                // Each byte loses the previous byte as it was before this loop changed it; the
                // first byte loses Param. Byte arithmetic wraps modulo 256.
                for (int i = 0; i < keyLength; i++)
                {
                    Byte tmp = K[i];
                    K[i] = (byte)(K[i] - m);
                    m = tmp;
                }
                m = 0;
                int companyLength = Company.Length;
                // In twenty passes, m walks the code page 1250 bytes of Company and keeps its
                // place between passes. Each key byte loses the current company byte plus Param.
                for (int k = 0; k < 20; k++)
                {
                    for (int i = 0; i < keyLength; i++)
                    {
                        K[i] = (byte)(K[i] - (Encoding.GetEncoding(1250).GetBytes(Company)[m] + Param));

                        if (++m >= companyLength)
                            m = 0;
                    }
                }

                // spocteni kontrolnich bajtu
                Byte Sum = 0;
                int j;
                // The last byte must equal the sum of the others modulo 256; those others, read as
                // character codes, become Key.
                for (j = 0; j < keyLength - 1; j++)
                    Sum += K[j];

                if (Sum != K[j])
                    throw new ArgumentException("activationKey");

                StringBuilder keyBuilder = new StringBuilder();

                for (j = 0; j < keyLength - 1; j++)
                    keyBuilder.Append((char)K[j]);

                Key = keyBuilder.ToString();
            }
            catch
            {
                // Every failure inside the try, including the ArgumentExceptions above, becomes a
                // plain Exception with a fixed message.
                throw new Exception("Aktivační klíč je chybný.");
            }
        }

        public LicenseType Type { get; private set; }
        public LicenseState State { get; private set; }
        public ExtLicState ExtState { get; private set; }
        public MimerexPart Part { get; private set; }

        public int Count { get; private set; }

        public string Company { get; private set; }
        public DateTime Purchased { get; private set; }
        public DateTime ValidUntil { get; private set; }
        public DateTime SwLibUntil { get; private set; }
        public string Messages { get; private set; }
        public string Key { get; private set; }
        public string Content { get; private set; }

        public bool TimeLimited { get; private set; }

        /// <summary>
        /// The module date used for this key: the expiry month if the key is time-limited,
        /// otherwise the purchase month.
        /// </summary>
        public DateTime ModuleDate
        {
            get
            {
                if (TimeLimited)
                    return ValidUntil;
                return Purchased;
            }
        }
    }
}
