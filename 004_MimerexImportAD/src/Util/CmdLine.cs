/*
 * Parses command-line arguments against a set of named parameters keyed by integer. Callers
 * register parameters with AddParam or AddMapParam, call Parse once with the argument array, and
 * then read presence and values through IsPresent, GetStringValue or the indexer. During parsing,
 * a flag such as -db or /db marks its parameter present, and the next non-flag argument becomes
 * its value. The usermap parameter may repeat. Each of its values is split into a target and a
 * property and stored in a static map shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Mimerex.ImportAD.Util;

namespace Mimerex.ImportAD.Util
{
    public class CmdLine : IDisposable
    {
        //MAIN DATA DEFINITION
        private Dictionary<int, CmdLineParameter> _cmdLineParams = new Dictionary<int,CmdLineParameter>();

        public CmdLine()
        {
        }

        //DEFINITION OF PARAMETERS
        public void AddParam(String param, int cmd)
        {
            // Rejects a registration whose key or name is already taken, so each flag name maps to
            // exactly one parameter.
            foreach(KeyValuePair<int, CmdLineParameter> p in _cmdLineParams)
            {
                if(p.Key == cmd || p.Value.Name.CompareTo(param) == 0)
                {
                    throw new InvalidOperationException();
                }
            }

            CmdLineParameter newParam = new CmdLineParameter();
            newParam.Name = param;
            _cmdLineParams.Add(cmd, newParam);
        }

        public void AddMapParam(int cmd)
        {
            // Registers the usermap flag under the given key without the duplicate checks of
            // AddParam; Dictionary.Add still throws if the key is already used.
            MapCmdLineParameter mapParam = new MapCmdLineParameter();
            mapParam.Name = "usermap";
            _cmdLineParams.Add(cmd, mapParam);
        }

        //PARSING
        public void Parse(String[] cmdline)
        {
            // Holds the parameter whose flag was just read and is still waiting for a value; it is
            // reset after one value, so each flag binds at most one following argument.
            CmdLineParameter cmdParam = null;

            foreach(String arg in cmdline)
            {
                // An argument starting with '-' or '/' is a flag; its name is the rest of the
                // string, compared case-sensitively against the registered names.
                if(arg.Length > 0 && (arg[0] == '-' || arg[0] == '/'))
                {
                    bool found = false;
                    String paramName = arg.Substring(1);
                    foreach(CmdLineParameter param in _cmdLineParams.Values)
                    {
                        if(paramName.CompareTo(param.Name) == 0)
                        {
                            // A second occurrence of the same flag is an error; usermap avoids
                            // this because its IsPresent always reads false.
                            if ( param.IsPresent == true)
                            {
                                throw new CmdLineException(String.Format("Error: multiple definition of '{0}'", paramName));
                            }
                            param.IsPresent = true;
                            cmdParam = param;
                            found = true;
                            break;
                        }
                    }
                    if(!found)
                    {
                        throw new CmdLineException(String.Format("Error: unknown parameter '{0}'", paramName));
                    }
                }
                else
                {
                    // A value with no pending flag is rejected, including an empty string. For
                    // example, '-db Main Extra' binds Main to db and then throws on Extra.
                    if(cmdParam != null)
                    {
                        cmdParam.Value = arg;
                        cmdParam = null;
                    }
                    else
                    {
                        throw new CmdLineException(String.Format("Error: unbound value '{0}'", arg));
                    }
                }
            }
        }

        //PARAM GETTERS
        public bool IsPresent(int cmd)
        {
            // Throws KeyNotFoundException for a key that was never registered; Value stays null
            // for a flag given without a following argument.
            return _cmdLineParams[cmd].IsPresent;
        }
        public String GetStringValue(int cmd)
        {
            return _cmdLineParams[cmd].Value;
        }

        public CmdLineParameter this[int cmd]
        {
            get
            {
                return _cmdLineParams[cmd];
            }
        }

        public void Dispose()
        {
        }

        public class CmdLineParameter
        {
            internal CmdLineParameter()
            {
            }

            public virtual string Name { get; set; }
            public virtual bool IsPresent { get; set; }
            public virtual bool CheckValues() { return true; }
            public virtual string Value { get; set; }
        }

        public class MapCmdLineParameter: CmdLineParameter
        {
            public static Dictionary<string, Db.MapElement> OverrideMap = new Dictionary<string, Db.MapElement>();

            /// <summary>
            /// Always reports absent, so Parse accepts -usermap any number of times; the setter
            /// still records the flag in the base property.
            /// </summary>
            public override bool IsPresent
            {
                get
                {
                    return false;
                }
                set
                {
                    base.IsPresent = value;
                }
            }

            public override String Value 
            {
                get
                {
                    return base.Value;
                }
                set
                {
                    // Each assignment parses one Target=Property pair and adds it to OverrideMap
                    // instead of simply storing the text.
                    if (value.IndexOf('=') == -1)
                        throw new Exception("Map parameter must have this format: Target=Property");

                    // Targets starting with @tPersonCust. become @tPersonCust_ plus the rest with
                    // brackets removed, and other targets get @ and lower case; for example,
                    // @tPersonCust.[Dept] gives @tPersonCust_Dept and Company gives @company.
                    string target = value.Substring(0, value.IndexOf('='));
                    if (target.Length >= "@tPersonCust.".Length && target.Substring(0, "@tPersonCust.".Length) == "@tPersonCust.")
                    {
                        target = "@tPersonCust_" + target.Substring("@tPersonCust.".Length);
                        target = target.Replace("[", "").Replace("]", "");
                    }
                    else
                        target = "@" + target.ToLower();

                    Db.MapElement mapElement;
                    string property = value.Substring(value.IndexOf('=') + 1);
                    // A quoted property is a static value: doubled quotes are swapped for an
                    // escape character so the search for the closing quote skips them, and are
                    // then restored, so 'O''Brien' yields O'Brien.
                    if (property.StartsWith("'"))
                    {
                        property = property.Replace("''", "\u001B");
                        property = property.Substring(1, property.IndexOf('\'', 1) - 1);
                        property = property.Replace("\u001B", "'");
                        mapElement = new Db.MapElement(property, true);
                    }
                    else if (property.StartsWith("AD."))
                    {
                        // An AD. prefix names an LDAP attribute; the prefix is dropped, so
                        // AD.department stores department.
                        mapElement = new Db.MapElement(property.Substring(3), false);
                    }
                    else
                        throw new Exception("Property must be either 'Static value' or AD.LDAP_Property");

                    // The map is static and Dictionary.Add throws on a repeated target, so each
                    // target can be set only once per process.
                    OverrideMap.Add(target, mapElement);
                }
            }

            public override bool CheckValues()
            {
                // Keys @company and @personalnumber are always accepted; any other key is checked
                // against Db.GetCustomPropertyMap, and a miss returns false.
                foreach (string element in OverrideMap.Keys)
                {
                    if (element != "@company" && element != "@personalnumber")
                    {
                        if (element.Length <= "@tPersonCus.".Length || !Db.GetCustomPropertyMap().ContainsKey("@tPersonCust_" + element.Substring("@tPersonCust.".Length)))
                            return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Thrown by Parse for unknown flags, repeated flags and unbound values, with a message that
    /// begins with Error:.
    /// </summary>
    public class CmdLineException : Exception
    {
        public CmdLineException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public CmdLineException(String message, Exception innerException) : base(message, innerException) { }
        public CmdLineException(String message) : base(message) { }
        public CmdLineException() : base() { }
    }
}
