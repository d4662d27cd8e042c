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

    public class AssetLicense : LicenseModule
    {
        public const int MODULENUMBER = 1253;
        private const int MODULELENGTH = 8;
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
            if ((GetModuleNo() != MODULENUMBER) || (GetBlockLength() != MODULELENGTH)) throw new ActivationKeyException(); // Neplatná specifikace modulu.

            ComputerCount = ((((int)Data[StartIndex + 5]) << 13) & 2097120) | ((((int)Data[StartIndex + 5 + 1]) << 5) & 8160) | ((((int)Data[StartIndex + 5 + 2]) >> 3) & 31);
        }

        internal override void ParseJsonModule(JToken moduleToken)
        {
            base.ParseJsonModule(moduleToken);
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
}
