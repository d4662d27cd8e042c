/*
 * Holds the licensed modules of one activation key and answers whether a module number is licensed
 * and valid. LoadKey takes the key text, or reads it from tDb, and tries three forms in turn:
 * "organization\Base32" decrypted with RC4, then JSON with a modules array, then legacy keys
 * separated by ';'. It moves to the next form only on ActivationKeyException. Modules are kept
 * sorted by module number. CheckModuleValidityEx and GetModule answer nothing until KeyLoaded is
 * set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

using Mimerex.Global;
using Mimerex.ActivationKey.Modules;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mimerex.ActivationKey
{
    public class ActivationKey
    {
        /// <summary>
        /// Set only at the end of a successful parse in one of the three forms.
        /// </summary>
        private bool KeyLoaded = false;
        /// <summary>
        /// True only when the key was read as JSON.
        /// </summary>
        private bool SaasKey = false;
        public string Organization { get; private set; }
        public DateTime? KeyCreated { get; private set; }

        public string Content { get { return _content; } private set { _content = value; } }

        private System.Collections.Generic.SortedList<int, Modules.LicenseModule> Modules = new System.Collections.Generic.SortedList<int, Modules.LicenseModule>();
        private string _content = "";

        public ActivationKey()
        {
            UnloadKey();
            Content = "";
        }

        protected void UnloadKey()
        {
            Modules.Clear();
            Organization = "";
            KeyLoaded = false;
            SaasKey = false;
            KeyCreated = null;
        }

        public bool isKeyLoaded()
        {
            return KeyLoaded;
        }

        public bool isSaasKey()
        {
            return SaasKey;
        }

        public void LoadKey(SqlConnection con, SqlTransaction trans = null)
        {
            UnloadKey();
            string activationKey = null;

            using (var cmd = new SqlCommand("SELECT sDbActivation FROM tDb", con, trans))
            {
                activationKey = (string)(Db.DBNullToNull(cmd.ExecuteScalar()));
                // Content keeps the raw stored text even if parsing later fails; NULL becomes an
                // empty string.
                if (activationKey == null) Content = ""; else Content = activationKey;
            }

            LoadKey(activationKey);
        }
        public void LoadKey(string LicenseKey)
        {
            UnloadKey();
            // An empty key is not an error: the object stays unloaded, so CheckModuleValidity
            // returns false.
            if ((LicenseKey == null) || (LicenseKey.Length <= 0)) return;

            Content = LicenseKey;

            // Exceptions of other types from ParseKey are not caught here. An
            // ActivationKeyException from LoadOldKeys reaches the caller.
            try 
            {
                ParseKey(LicenseKey);
            }
            catch (ActivationKeyException)
            {
                try 
                {
                    ParseJsonKey(LicenseKey);
                } 
                catch (ActivationKeyException)
                {
                    LoadOldKeys(LicenseKey);
                }
            }
        }

        /// <summary>
        /// Maps the four legacy desk types to the new enum; Asset and None have no counterpart and
        /// throw.
        /// </summary>
        private ServiceDeskLicense.SDActivationTypes getActivationTypes(ActivationKeyOld.LicenseType OldLicenseType)
        {
            switch (OldLicenseType)
            {
                case ActivationKeyOld.LicenseType.Helpdesk_Usr: return ServiceDeskLicense.SDActivationTypes.HELPDESK_USER; // HdU
                case ActivationKeyOld.LicenseType.Helpdesk_Solvers: return ServiceDeskLicense.SDActivationTypes.HELPDESK_SOLVER; // HdS
                case ActivationKeyOld.LicenseType.ServiceDesk_Usr: return ServiceDeskLicense.SDActivationTypes.SERVICEDESK_USER; // SDU
                case ActivationKeyOld.LicenseType.ServiceDesk_Solvers: return ServiceDeskLicense.SDActivationTypes.SERVICEDESK_SOLVER; // SDS
                default: throw new ActivationKeyException(); 
            }
        }

        private void LoadOldKeys(string KeysList)
        {
            try
            {
                // Each part is one legacy key. Any failure, in any part, becomes
                // ActivationKeyException and leaves KeyLoaded false.
                string[] Keys = KeysList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string activationKey in Keys)
                {
                    // Načtení starých klíčů.
                    ActivationKeyOld AK = new ActivationKeyOld(activationKey);

                    bool testing = false;
                    if (AK.TimeLimited)
                    {
                        // The testing flag comes only from time-limited keys whose company text
                        // contains this phrase.
                        testing = AK.Company.Contains(" - for testing purposes only");
                    }

                    // Zpracování klíčů.
                    Modules.LicenseModule LM;
                    switch (AK.Part)
                    {
                        case ActivationKeyOld.MimerexPart.AM:
                            LM = new Modules.AssetLicense(AK.ModuleDate, AK.TimeLimited, AK.Count);
                            LM.Testing = testing;
                            AddModule(LM);

                            if (AK.SwLibUntil != DateTime.MinValue) // Pokud byly nalezeny aktivní licence, přidáme i do novejch klíčů.
                            {
                                // The software library module made here is always time-limited and
                                // dated SwLibUntil.
                                LM = new Modules.SWLibLicense(AK.SwLibUntil, true);
                                AddModule(LM);
                            }
                            break;
                        case ActivationKeyOld.MimerexPart.SD:
                            LM = new Modules.ServiceDeskLicense(AK.ModuleDate, AK.TimeLimited, getActivationTypes(AK.Type), AK.Count);
                            LM.Testing = testing;
                            AddModule(LM);
                            break;
                        default: throw new ActivationKeyException();
                    }
                }

                KeyLoaded = true;
            }
            catch (Exception)
            {
                throw new ActivationKeyException();
            }
        }

        /// <summary>
        /// Module numbers are unique keys, so a later module with the same number replaces the
        /// earlier one. Two legacy AM keys keep only the second AssetLicense.
        /// </summary>
        protected void AddModule(Modules.LicenseModule module)
        {
            if (Modules.ContainsKey(module.GetModuleNo()))
            {
                Modules.Remove(module.GetModuleNo());
            }
            Modules.Add(module.GetModuleNo(), module);
        }

        private void ParseKey(string Key)
        {
            UnloadKey();

            // The organization must be non-empty and something must follow the backslash. The
            // organization also seeds the RC4 password, so the same Base32 text decodes
            // differently under another organization.
            int OrgSeparator = Key.IndexOf('\\');
            if ((OrgSeparator <= 0) || (OrgSeparator >= Key.Length - 1))
            {
                throw new ActivationKeyException();
            }

            Organization = Key.Substring(0, OrgSeparator);

            // Separating Organization and Module key, and decoding of the Base32-ened module key string.
            byte[] Data = Base32.Decode(Key.Substring(OrgSeparator + 1, Key.Length - OrgSeparator - 1));

            // RC4 decryption of the key.
            RC4 rc4 = new RC4(Organization + "<LICENSE_KEY_PASSPHRASE>");
            Data = rc4.DecodeData(Data);

            // Overall length check.
            if (Data.Length < 12)
            {
                throw new ActivationKeyException();
            }

            // Header: bytes 0-1 hold the creation date, 2-3 the checksum, and 4 plus the top of 5
            // the module count. Blocks start at byte 7, so one five-byte block needs the 12 bytes
            // checked above.
            KeyCreated = LicenseModule.ParseDate(Data, 0);
            if (KeyCreated > DateTime.UtcNow)
            {
                throw new ActivationKeyException(); // Klíč datovaný v budoucnosti - ERROR.
            }

            // Fletcher checksum.
            if ((((ushort)((((ushort)Data[2]) << 8) | ((ushort)Data[3])))) != Fletcher16.Compute(Data, 7))
            {
                // The big-endian value in bytes 2-3 must equal Fletcher16 over everything from
                // byte 7 on, trailing bytes included.
                throw new ActivationKeyException();
            }

            // Module count.
            int ModuleCount = (((((int)Data[4]) << 4) & 4080) | ((int)((Data[5] >> 4) & 15)));
            // Twelve bits: all of byte 4 followed by the top four bits of byte 5. Bytes 0x00 and
            // 0x20 give 2.
            if (ModuleCount < 1)
            {
                throw new ActivationKeyException();
            }

            // Module key blocks.
            int LeftData = ParseBlocks(Data, 7, ModuleCount);
            // Base32 output comes in multiples of 5. So the header plus one eight-byte block (15
            // bytes) needs a 20-byte key with 5 trailing bytes, and data with nothing left over is
            // rejected.
            if ((LeftData < 1) || (LeftData > 5))
            {
                throw new ActivationKeyException();
            }

            // Padding bytes at the end of the final block must contain correct pseudorandom bytes.
            for (int i = Data.Length - LeftData; i < Data.Length; i++)
            {
                // DecodeData has already drawn one keystream byte per data byte. These calls
                // continue the stream, and the decrypted trailing bytes must equal its next
                // values.
                if (Data[i] != rc4.NextPseudorandom())
                {
                    throw new ActivationKeyException();
                }
            }

            KeyLoaded = true; // Klíč načten.
        }

        /// <summary>
        /// Reads blocks back to back at offset Data.Length - LeftData. A block starts only while at
        /// least six bytes remain, leaving room for a trailing byte after a five-byte block.
        /// Exactly BlockCount blocks must be read.
        /// </summary>
        private int ParseBlocks(byte[] Data, int StartIndex, int BlockCount)
        {
            int ModuleCounter = 0;
            int LeftData = Data.Length - StartIndex;
            while ((LeftData - 1 >= 5) && (ModuleCounter < BlockCount))
            {
                Modules.LicenseModule LM = ParseLicenseModule(Data, Data.Length - LeftData);
                AddModule(LM);

                // Each block's length comes from its own header nibble, so blocks of different
                // sizes can follow one another.
                LeftData -= LM.GetBlockLength();
                ModuleCounter++;
            }

            if (ModuleCounter != BlockCount)
            {
                throw new ActivationKeyException();
            }

            return LeftData;
        }

        /// <summary>
        /// Reads the block twice. The generic LicenseModule reads only the shared header to learn
        /// the module number; the matching subclass then parses the same bytes with its own checks
        /// and fields.
        /// </summary>
        private Modules.LicenseModule ParseLicenseModule(byte[] Data, int StartIndex)
        {
            Modules.LicenseModule LM = new Modules.LicenseModule(); // VirtualLicense
            LM.ParseBlock(Data, StartIndex);
            Modules.LicenseModule LM2 = GetLicenseInstance(LM.GetModuleNo());
            LM2.ParseBlock(Data, StartIndex);
            return LM2;
        }

        private Modules.LicenseModule GetLicenseInstance(int moduleNumber)
        {
            Modules.LicenseModule d;
            switch (moduleNumber)
            {
                case AssetLicense.MODULENUMBER:                 d = new Modules.AssetLicense(); break;                  
                case SWLibLicense.MODULENUMBER:                 d = new Modules.SWLibLicense(); break;               
                case ServiceDeskLicense.MODULENUMBER:           d = new Modules.ServiceDeskLicense(); break;       
                case ServiceDeskCombinedLicense.MODULENUMBER:   d = new Modules.ServiceDeskCombinedLicense(); break; 
                case MonitoringLicense.MODULENUMBER:            d = new Modules.MonitoringLicense(); break;       
                case UsageMonitoringLicense.MODULENUMBER:       d = new Modules.UsageMonitoringLicense(); break;
                case SDFeedbackModule.MODULENUMBER:             d = new Modules.SDFeedbackModule(); break;         
                case AttendanceModule.MODULENUMBER:             d = new Modules.AttendanceModule(); break;            
                case SAMAssistantModule.MODULENUMBER:           d = new Modules.SAMAssistantModule(); break;        
                case OAModule.MODULENUMBER:                     d = new Modules.OAModule(); break;                      
                case CallCentreModule.MODULENUMBER:             d = new Modules.CallCentreModule(); break;          
                case ConfigurationManagerModule.MODULENUMBER:   d = new Modules.ConfigurationManagerModule(); break;
                case MobileInventoryModule.MODULENUMBER:        d = new Modules.MobileInventoryModule(); break;    
                case EmployeeManagerModule.MODULENUMBER:        d = new Modules.EmployeeManagerModule(); break;    
                case ISOReportingModule.MODULENUMBER:           d = new Modules.ISOReportingModule(); break;          
                case DashboardModule.MODULENUMBER:              d = new Modules.DashboardModule(); break;             
                case RequestFormsModule.MODULENUMBER:           d = new Modules.RequestFormsModule(); break;           
                case SCCMConnectorModule.MODULENUMBER:          d = new Modules.SCCMConnectorModule(); break;    
                case AccountCreator.MODULENUMBER:               d = new Modules.AccountCreator(); break;         
                case ElectronicHandoverForms.MODULENUMBER:      d = new Modules.ElectronicHandoverForms(); break;   
                case WebBasedAssignedAssetCheckModule.MODULENUMBER: d = new Modules.WebBasedAssignedAssetCheckModule(); break;
                case SDCustomAppsModule.MODULENUMBER:           d = new Modules.SDCustomAppsModule(); break;       
                case AMCustomAppsModule.MODULENUMBER:           d = new Modules.AMCustomAppsModule(); break;       
                case AMEnterpriseApiModule.MODULENUMBER:        d = new Modules.AMEnterpriseApiModule(); break;    
                case DevOpsConnectorModule.MODULENUMBER:        d = new Modules.DevOpsConnectorModule(); break;    
                case SDAdvancedWorkflowModule.MODULENUMBER:     d = new Modules.SDAdvancedWorkflowModule(); break; 
                case InventoryAuditsModule.MODULENUMBER:        d = new Modules.InventoryAuditsModule(); break;    
                case TeamsAddinModule.MODULENUMBER:             d = new Modules.TeamsAddinModule(); break;          
                case EndpointManagerConnectorModule.MODULENUMBER:  d = new Modules.EndpointManagerConnectorModule(); break;
                // Unknown module numbers fall back to a plain LicenseModule, so they are still
                // stored under their number instead of failing.
                default:                                        d = new Modules.LicenseModule(); break;
            }
            return d;
        }

        private void ParseJsonKey(string jsonKey)
        {
            // Clears modules that a failed ParseKey may have added before it threw.
            Modules.Clear();
            try
            {
                Organization = "";
                var json = JObject.Parse(jsonKey);
                SaasKey = false;
                KeyCreated = DateTime.UtcNow.Date;

                var mods = json["modules"].ToObject<IEnumerable<JToken>>();
                foreach (JToken m in mods)
                {
                    int moduleId = m["moduleId"].ToObject<int>();

                    var module = GetLicenseInstance(moduleId);
                    module.ParseJsonModule(m);
                    AddModule(module);
                }
                SaasKey = true;
                KeyLoaded = true;
            }
            catch (Exception)
            {
                UnloadKey();
                throw new ActivationKeyException();
            }
        }

        public void CheckModuleValidityEx(int ModuleNumber)
        {
            // The message tells why: no key loaded, module not activated, or module present but no
            // longer valid.
            if (!KeyLoaded) throw new ActivationKeyException("License key not found.");

            if (Modules.TryGetValue(ModuleNumber, out Modules.LicenseModule Module))
            {
                if (!Module.isValid()) throw new ActivationKeyException("Invalid module activation.");
            }
            else throw new ActivationKeyException("Module not activated.");
        }

        public bool CheckModuleValidity(int ModuleNumber)
        {
            // Any exception counts as false, not only ActivationKeyException.
            try
            {
                CheckModuleValidityEx(ModuleNumber);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Modules.LicenseModule GetModule(int ModuleNumber)
        {
            // Returns null both when no key is loaded and when the module is absent; GetModuleEx
            // turns that into an exception.
            if (!KeyLoaded) return null;

            if (Modules.TryGetValue(ModuleNumber, out Modules.LicenseModule Module)) return Module;
            else return null;
        }

        public Modules.LicenseModule GetModuleEx(int ModuleNumber)
        {
            Modules.LicenseModule Module = GetModule(ModuleNumber);
            if (Module == null) throw new ActivationKeyException("License key not loaded or not licensed.");

            return Module;
        }

        public List<Modules.LicenseModule> GetAllActivatedModules()
        {
            // Returns a new list in module-number order. It does not check KeyLoaded.
            return new List<Modules.LicenseModule>(Modules.Values);
        }
    }

    /// <summary>
    /// Thrown for rejected keys and failed module checks. LoadKey uses this type alone to decide
    /// whether to try the next key form.
    /// </summary>
    public class ActivationKeyException : Exception
    {
        public ActivationKeyException()
            : base()
        {
        }

        public ActivationKeyException(string message)
            : base(message)
        {
        }

        public ActivationKeyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public ActivationKeyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
