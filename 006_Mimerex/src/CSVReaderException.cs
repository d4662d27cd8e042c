/*
 * An ApplicationException subclass built only from a message.
 */
using System;

namespace Mimerex
{
    public class CSVReaderException : ApplicationException
    {
        public CSVReaderException(string message) : base(message)
        {
        }
    }
}
