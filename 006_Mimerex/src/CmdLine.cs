/*
 * Registers named switches under integer ids, then parses an argument array against them. A token
 * starting with '-' or '/' marks a registered switch as present, and the next plain token becomes
 * that switch's value. Results are read back by id through IsPresent, GetStringValue or the
 * indexer, so AddParam must be called for each id before Parse and before any lookup. Both parsing
 * and lookups report problems by throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mimerex
{
    public class CmdLineException : Exception
    {
        public CmdLineException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public CmdLineException(string message, Exception innerException) : base(message, innerException) { }
        public CmdLineException(string message) : base(message) { }
        public CmdLineException() : base() { }
    }

    public class CmdLine : IDisposable
    {
        /// <summary>
        /// State of one switch: Name is matched without its sign, IsPresent is set by Parse, and
        /// Value stays null until a plain token follows the switch.
        /// </summary>
        public class CmdLineParameter
        {
            public string Name = "";
            public bool IsPresent;
            public string Value;

            internal CmdLineParameter()
            {
            }
        }

        private Dictionary<int, CmdLineParameter> _cmdLineParams = new Dictionary<int, CmdLineParameter>();

        public CmdLine() { }

        /// <summary>
        /// Throws InvalidOperationException if either the id or the name is already registered, so
        /// both stay unique; names compare case-sensitively, so 'csv' and 'CSV' are distinct.
        /// </summary>
        public void AddParam(string param, int cmd)
        {
            foreach (var p in _cmdLineParams)
            {
                if (p.Key == cmd || p.Value.Name.CompareTo(param) == 0)
                {
                    throw new InvalidOperationException();
                }
            }
            CmdLineParameter cmdLineParam = new CmdLineParameter();
            cmdLineParam.Name = param;
            _cmdLineParams.Add(cmd, cmdLineParam);
        }

        /// <summary>
        /// Each switch takes at most one following value: '/csv a.csv b.csv' throws for the unbound
        /// 'b.csv', while '/csv /add' leaves csv present with a null Value. An empty token counts
        /// as a value.
        /// </summary>
        public void Parse(string[] cmdline)
        {
            CmdLineParameter stringDest = null;
            foreach (string arg in cmdline)
            {
                if (arg.Length > 0 && (arg[0] == '-' || arg[0] == '/'))
                {
                    bool argRecognized = false;
                    string noSignArg = arg.Substring(1);
                    foreach (CmdLineParameter cmdLineParam in _cmdLineParams.Values)
                    {
                        if (noSignArg.CompareTo(cmdLineParam.Name) == 0)
                        {
                            if (cmdLineParam.IsPresent)
                                throw new CmdLineException(string.Format("Error: multiple definition of '{0}'", noSignArg));
                            cmdLineParam.IsPresent = true;
                            stringDest = cmdLineParam;
                            argRecognized = true;
                            break;
                        }
                    }
                    if (!argRecognized)
                        throw new CmdLineException(string.Format("Error: unknown parameter '{0}'", noSignArg));
                }
                else
                {
                    if (stringDest != null)
                    {
                        stringDest.Value = arg;
                        stringDest = null;
                    }
                    else
                        throw new CmdLineException(string.Format("Error: unbound value '{0}'", arg));
                }
            }
        }

        /// <summary>
        /// An id never passed to AddParam throws KeyNotFoundException here, in GetStringValue and
        /// in the indexer.
        /// </summary>
        public bool IsPresent(int cmd)
        {
            return _cmdLineParams[cmd].IsPresent;
        }

        public string GetStringValue(int cmd)
        {
            return _cmdLineParams[cmd].Value;
        }

        public CmdLineParameter this[int cmd]
        {
            get { return _cmdLineParams[cmd]; }
        }

        public void Dispose()
        {
        }
    }
}
