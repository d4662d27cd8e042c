/*
 * Parses command-line switches registered beforehand under integer keys. AddParam must be called
 * for each switch before Parse; Parse then marks each switch it sees as present and binds the
 * following token as its value. Problems in the arguments are reported as CmdLineException, which
 * callers catch to print the message. Results are read back through the indexer or the IsPresent
 * and GetStringValue helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mimerex.ImportPortraitsFiles.Util
{
    public class CmdLine : IDisposable
    {
        public class CmdLineParameter
        {
            internal CmdLineParameter()
            {
            }
            public string Name = "";
            public bool IsPresent = false;
            public string Value = null;
        }

        private Dictionary<int, CmdLineParameter> _cmdLineParams = new Dictionary<int, CmdLineParameter>();

        public CmdLine()
        {
        }

        /// <summary>
        /// Throws InvalidOperationException when the key or the exact name is already registered,
        /// so each switch has one key and one name.
        /// </summary>
        public void AddParam( string param, int cmd)
        {
            foreach (KeyValuePair<int, CmdLineParameter> i in _cmdLineParams)
            {
                if (i.Key == cmd || i.Value.Name.CompareTo(param) == 0)
                    throw new InvalidOperationException();
            }
            CmdLineParameter newParamDescr = new CmdLineParameter();
            newParamDescr.Name = param;
            _cmdLineParams.Add(cmd, newParamDescr);
        }

        /// <summary>
        /// Walks the tokens left to right, for example "/server sql1 /wait" sets server to "sql1"
        /// and marks wait present with a null value. A switch followed directly by another switch
        /// also keeps a null value.
        /// </summary>
        public void Parse(string[] cmdline)
        {
            CmdLineParameter CurrentParameterDescr = null;
            foreach (string str in cmdline)
            {
                if (str.Length > 0)
                {
                    // Only tokens starting with '-' or '/' are switches, matched
                    // case-insensitively, so "-DB" and "/db" are the same; an empty token skips
                    // this test and is treated as a value.
                    if (str[0] == '-' || str[0] == '/')
                    {
                        bool found = false;
                        string paramName = str.Substring(1);
                        foreach (CmdLineParameter i in _cmdLineParams.Values)
                        {
                            if (paramName.ToLower() == i.Name.ToLower())
                            {
                                // A second occurrence of the same switch is an error, even when
                                // the two spellings differ in case.
                                if (i.IsPresent)
                                    throw new CmdLineException(string.Format("Error: multiple definition of '{0}'", paramName));
                                i.IsPresent = true;
                                CurrentParameterDescr = i;
                                found = true;
                                break;
                            }
                        }

                        if (found)
                            continue;
                        else
                            throw new CmdLineException(string.Format("Error: unknown parameter '{0}'", paramName));
                    }
                }

                // A value is bound only to the switch directly before it; a second bare token, or
                // one at the start, is reported as unbound.
                if (CurrentParameterDescr != null)
                {
                    CurrentParameterDescr.Value = str;
                    CurrentParameterDescr = null;
                }
                else
                {
                    throw new CmdLineException(string.Format("Error: unbound value '{0}'", str));
                }
            }
        }

        public bool IsPresent(int cmd)
        {
            return _cmdLineParams[cmd].IsPresent;
        }

        public string GetStringValue(int cmd)
        {
            return _cmdLineParams[cmd].Value;
        }

        /// <summary>
        /// Looking up a key that AddParam never registered throws KeyNotFoundException from the
        /// dictionary.
        /// </summary>
        public CmdLineParameter this[int cmd]
        {
            get { return _cmdLineParams[cmd]; }
        }

        public void Dispose()
        {
        }
    }

    public class CmdLineException : System.Exception
    {
        public CmdLineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public CmdLineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public CmdLineException(string message)
            : base(message)
        {
        }

        public CmdLineException()
        {
        }
    }
}
