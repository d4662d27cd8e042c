/*
 * Defines the module hierarchy used by every key form. LicenseModule holds the common header:
 * module number, block length, date and time-limit flag. It reads that header from a binary block
 * in ParseBlock or from JSON in ParseJsonModule. AssetLicense and ServiceDeskLicense add a count,
 * and the BasicModule subclasses add only a MODULENUMBER. isValid compares the module date with
 * today, or with the build time read from the assembly's PE header.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class AccountCreator : BasicModule
    {
        public const int MODULENUMBER = 3061;

        public AccountCreator()
        : base()
        {
        }

        public AccountCreator(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }

    }

    public class AMCustomAppsModule : BasicModule
    {
        public const int MODULENUMBER = 3348;

        public AMCustomAppsModule()
        : base()
        {
        }

        public AMCustomAppsModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class AMEnterpriseApiModule : BasicModule
    {
        public const int MODULENUMBER = 1512;

        public AMEnterpriseApiModule()
        : base()
        {
        }

        public AMEnterpriseApiModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    /// <summary>
    /// Eight-byte block: the five-byte header followed by three bytes whose top 21 bits hold the
    /// computer count.
    /// </summary>
    public class AssetLicense : LicenseModule
    {
        /// <summary>
        /// Compared with the 12-bit number in a block header, so every MODULENUMBER here stays
        /// below 4096.
        /// </summary>
        public const int MODULENUMBER = 1253;
        private const int MODULELENGTH = 8;
        /// <summary>
        /// GetOtherObjectCount multiplies the computer count by this: 33 computers allow 1650 other
        /// objects.
        /// </summary>
        private const int OtherObjectCountMultiple = 50;

        private int ComputerCount;

        public AssetLicense()
            : base()
        { 
        }

        public AssetLicense(DateTime ModuleDate, bool TimeLimited, int ComputerCount)
            : base(MODULENUMBER, MODULELENGTH, ModuleDate, TimeLimited) 
        {
            this.ComputerCount = ComputerCount;
        }

        public int GetComputerCount() { return ComputerCount; }
        public int GetOtherObjectCount() { return GetComputerCount() * OtherObjectCountMultiple; }
        public override bool isValid() { return base.isValid(); }

        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();

            base.ParseBlock(Data, StartIndex);
            // Unlike BasicModule, it also checks that the header names this module.
            if ((GetModuleNo() != MODULENUMBER) || (GetBlockLength() != MODULELENGTH)) throw new ActivationKeyException(); // Neplatná specifikace modulu.

            // The count is byte5 * 8192 + byte6 * 32 + (byte7 >> 3); bytes 0x00, 0x01, 0x08 give
            // 32 + 1 = 33. The low three bits of byte 7 are not read here.
            ComputerCount = ((((int)Data[StartIndex + 5]) << 13) & 2097120) | ((((int)Data[StartIndex + 5 + 1]) << 5) & 8160) | ((((int)Data[StartIndex + 5 + 2]) >> 3) & 31);
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);
            // A missing moduleProperties or computerCount throws, and ParseJsonKey turns that into
            // ActivationKeyException.
            ComputerCount = moduleToken["moduleProperties"]["computerCount"].ToObject<int>();
        }
    }

    public class CallCentreModule : BasicModule
    {
        public const int MODULENUMBER = 1715;

        public CallCentreModule()
        : base()
        {
        }

        public CallCentreModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class ConfigurationManagerModule : BasicModule
    {
        public const int MODULENUMBER = 1533;

        public ConfigurationManagerModule()
        : base()
        {
        }

        public ConfigurationManagerModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class DashboardModule : BasicModule
    {
        public const int MODULENUMBER = 2714;

        public DashboardModule()
        : base()
        {
        }

        public DashboardModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class DevOpsConnectorModule : BasicModule
    {
        public const int MODULENUMBER = 2194;

        public DevOpsConnectorModule()
        : base()
        {
        }

        public DevOpsConnectorModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class EmployeeManagerModule : BasicModule
    {
        public const int MODULENUMBER = 3614;

        public EmployeeManagerModule()
        : base()
        {
        }

        public EmployeeManagerModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class EndpointManagerConnectorModule : BasicModule
    {
        public const int MODULENUMBER = 2675;

        public EndpointManagerConnectorModule()
        : base()
        {
        }

        public EndpointManagerConnectorModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class InventoryAuditsModule : BasicModule
    {
        public const int MODULENUMBER = 3105;

        public InventoryAuditsModule()
        : base()
        {
        }

        public InventoryAuditsModule(DateTime moduleDate, bool timeLimited)
        : base(MODULENUMBER, moduleDate, timeLimited)
        {
        }
    }

    public class ISOReportingModule : BasicModule
    {
        public const int MODULENUMBER = 3116;

        public ISOReportingModule()
        : base()
        {
        }

        public ISOReportingModule(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    /// <summary>
    /// Serves directly as the header reader in ActivationKey and as the instance for unknown module
    /// numbers. The parameterless constructor leaves every field at its default until a parser
    /// fills it.
    /// </summary>
    public class LicenseModule
    {
        private int ModuleNumber;
        /// <summary>
        /// Taken from the low nibble of the header's second byte, so at most 15; ActivationKey
        /// advances through the data by this amount.
        /// </summary>
        private int BlockLength;
        private DateTime ModuleDate;
        private bool TimeLimited;

        /// <summary>
        /// Set from flag bit 2 of a block, or from the legacy company phrase; ParseJsonModule
        /// leaves it unchanged.
        /// </summary>
        public bool Testing { get; set; }

        public LicenseModule()
        {
        }

        public LicenseModule(int ModuleNumber, int ModuleLength, DateTime ModuleDate, bool TimeLimited)
        {
            this.ModuleNumber = ModuleNumber;
            BlockLength = ModuleLength;
            this.ModuleDate = ModuleDate;
            this.TimeLimited = TimeLimited;
        }

        public int GetModuleNo() { return ModuleNumber; }
        public int GetBlockLength() { return BlockLength; }

        public virtual bool isValid()
        {
            // A block date has no time part, so a time-limited module stays valid through the
            // whole of its day.
            if (TimeLimited) return ModuleDate >= DateTime.Today; // Valid until its date has passed.
            return ModuleDate >= GetCompileDateByLinkerTimestamp().AddYears(-1); // As ActivationKeyOld.Check.
        }

        /// <summary>
        /// Bytes 0x4E, 0x58 give module number 0x4E5 = 1253, the AssetLicense number, and block
        /// length 8.
        /// </summary>
        internal virtual void ParseBlock(byte[] Data, int StartIndex)
        {
            // 12-bit module number, 4-bit block length, 2-byte date, flag byte (1 = time-limited, 2 = testing).
            ModuleNumber = ((((int)Data[StartIndex]) << 4) & 4080) | ((int)((Data[StartIndex + 1] >> 4) & 15));
            BlockLength = Data[StartIndex + 1] & 15;
            ModuleDate = ParseDate(Data, StartIndex + 2);
            TimeLimited = (Data[StartIndex + 4] & 1) != 0;
            Testing = (Data[StartIndex + 4] & 2) != 0;
        }

        /// <summary>
        /// Reads only the common fields. BlockLength stays 0, which only the binary path uses.
        /// </summary>
        internal virtual void ParseJsonModule(JToken moduleToken)
        {
            ModuleNumber = moduleToken["moduleId"].ToObject<int>();
            ModuleDate = moduleToken["moduleDate"].ToObject<DateTime>();
            TimeLimited = moduleToken["timeLimited"].ToObject<bool>();
        }

        /// <summary>
        /// Out-of-range values become ActivationKeyException instead of reaching the DateTime
        /// constructor. First-byte bit 0 = 1 and second byte 0x40 give month 8 + 2 = 10; month 0 or
        /// 13 to 15, day 0 or a day past the month's end are rejected.
        /// </summary>
        public static DateTime ParseDate(byte[] Data, int StartIndex)
        {
            // 7-bit year after 2000, 4-bit month, 5-bit day.
            int Year = 2000 + ((Data[StartIndex] >> 1) & 127);
            int Month = ((Data[StartIndex] & 1) << 3) | ((Data[StartIndex + 1] >> 5) & 7);
            int Day = Data[StartIndex + 1] & 31;
            if ((Month < 1) || (Month > 12) || (Day < 1) || (Day > DateTime.DaysInMonth(Year, Month))) throw new ActivationKeyException(); // Neplatné datum.

            return new DateTime(Year, Month, Day);
        }

        /// <summary>
        /// Offset 60 of the file holds the PE header's position. Eight bytes past it skip the
        /// four-byte signature, Machine and NumberOfSections, reaching a 32-bit count of seconds
        /// since 1970 UTC. The whole file is read on every call.
        /// </summary>
        public static DateTime GetCompileDateByLinkerTimestamp()
        {
            // TimeDateStamp of the PE header; the project sets Deterministic to false, so this is the build time.
            byte[] Pe = System.IO.File.ReadAllBytes(typeof(LicenseModule).Assembly.Location);
            int PeHeader = BitConverter.ToInt32(Pe, 60);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BitConverter.ToUInt32(Pe, PeHeader + 8));
        }
    }

    /// <summary>
    /// Has only the parameterless constructor, so ActivationKey creates it from a module number.
    /// </summary>
    public class MobileInventoryModule : BasicModule
    {
        public const int MODULENUMBER = 2183;

        public MobileInventoryModule()
        : base()
        {
        }
    }

    public class MonitoringLicense : BasicModule
    {
        public const int MODULENUMBER = 1378;

        public MonitoringLicense()
        : base()
        {
        }
    }

    public class OAModule : BasicModule
    {
        public const int MODULENUMBER = 1857;

        public OAModule()
        : base()
        {
        }
    }

    public class RequestFormsModule : BasicModule
    {
        public const int MODULENUMBER = 2891;

        public RequestFormsModule()
        : base()
        {
        }
    }

    public class SAMAssistantModule : BasicModule
    {
        public const int MODULENUMBER = 1629;

        public SAMAssistantModule()
        : base()
        {
        }
    }

    public class SCCMConnectorModule : BasicModule
    {
        public const int MODULENUMBER = 2946;

        public SCCMConnectorModule()
        : base()
        {
        }
    }

    public class SDAdvancedWorkflowModule : BasicModule
    {
        public const int MODULENUMBER = 3452;

        public SDAdvancedWorkflowModule()
        : base()
        {
        }
    }

    public class SDCustomAppsModule : BasicModule
    {
        public const int MODULENUMBER = 3347;

        public SDCustomAppsModule()
        : base()
        {
        }
    }

    public class SDFeedbackModule : BasicModule
    {
        public const int MODULENUMBER = 1146;

        public SDFeedbackModule()
        : base()
        {
        }
    }

    public class ServiceDeskCombinedLicense : BasicModule
    {
        public const int MODULENUMBER = 1306;

        public ServiceDeskCombinedLicense()
        : base()
        {
        }
    }

    /// <summary>
    /// Same eight-byte layout and checks as AssetLicense, with the activation type in the low three
    /// bits of the last byte.
    /// </summary>
    public class ServiceDeskLicense : LicenseModule
    {
        public const int MODULENUMBER = 1257;
        private const int MODULELENGTH = 8;

        public enum SDActivationTypes { HELPDESK_USER, HELPDESK_SOLVER, SERVICEDESK_USER, SERVICEDESK_SOLVER };

        private SDActivationTypes ActivationType;
        private int Count;

        public ServiceDeskLicense()
            : base()
        {
        }

        public ServiceDeskLicense(DateTime ModuleDate, bool TimeLimited, SDActivationTypes ActivationType, int Count)
            : base(MODULENUMBER, MODULELENGTH, ModuleDate, TimeLimited)
        {
            this.ActivationType = ActivationType;
            this.Count = Count;
        }


        internal override void ParseBlock(byte[] Data, int StartIndex)
        {
            if (Data.Length - StartIndex < MODULELENGTH) throw new ActivationKeyException();

            base.ParseBlock(Data, StartIndex);
            if ((GetModuleNo() != MODULENUMBER) || (GetBlockLength() != MODULELENGTH)) throw new ActivationKeyException(); // Neplatná specifikace modulu.

            // 21-bit count as in AssetLicense, the type in the last 3 bits.
            Count = ((((int)Data[StartIndex + 5]) << 13) & 2097120) | ((((int)Data[StartIndex + 5 + 1]) << 5) & 8160) | ((((int)Data[StartIndex + 5 + 2]) >> 3) & 31);
            ActivationType = (SDActivationTypes)(Data[StartIndex + 5 + 2] & 7);
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);
            // Both properties must be present in moduleProperties, or the call throws.
            ActivationType = moduleToken["moduleProperties"]["activationType"].ToObject<SDActivationTypes>();
            Count = moduleToken["moduleProperties"]["count"].ToObject<int>();
        }
    }

    /// <summary>
    /// Also created by ActivationKey.LoadOldKeys, dated with the legacy SwLibUntil month.
    /// </summary>
    public class SWLibLicense : BasicModule
    {
        public const int MODULENUMBER = 1281;

        public SWLibLicense()
        : base()
        {
        }

        public SWLibLicense(DateTime ModuleDate, bool TimeLimited)
        : base(MODULENUMBER, ModuleDate, TimeLimited)
        {
        }
    }

    public class TeamsAddinModule : BasicModule
    {
        public const int MODULENUMBER = 3571;

        public TeamsAddinModule()
        : base()
        {
        }
    }

    public class UsageMonitoringLicense : BasicModule
    {
        public const int MODULENUMBER = 1402;

        public UsageMonitoringLicense()
        : base()
        {
        }
    }

    public class WebBasedAssignedAssetCheckModule : BasicModule
    {
        public const int MODULENUMBER = 3219;

        public WebBasedAssignedAssetCheckModule()
        : base()
        {
        }
    }
}
