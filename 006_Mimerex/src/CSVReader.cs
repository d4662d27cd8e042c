using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mimerex
{
    /// <summary>
    /// Reads a CSV file record by record. Fields are separated by commas; a quoted field may hold
    /// commas, doubled quotes and line breaks, which are kept as they are in the file.
    /// </summary>
    public class CSVReader : IDisposable
    {
        private StreamReader _reader;

        public CSVReader(string path, Encoding encoding)
        {
            _reader = new StreamReader(path, encoding);
        }

        /// <summary>
        /// Returns the fields of the next record, or null at the end of the file.
        /// </summary>
        public string[] GetCSVLine()
        {
            if (_reader.Peek() < 0)
                return null;

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            while (true)
            {
                int c = _reader.Read();
                if (quoted)
                {
                    if (c < 0)
                        throw new CSVReaderException("Error: CSV file ends inside a quoted field.");
                    if (c != '"')
                        field.Append((char)c);
                    else if (_reader.Peek() == '"')
                        field.Append((char)_reader.Read());
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c < 0 || c == '\n' || c == '\r')
                {
                    if (c == '\r' && _reader.Peek() == '\n')
                        _reader.Read();
                    fields.Add(field.ToString());
                    return fields.ToArray();
                }
                else
                    field.Append((char)c);
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
