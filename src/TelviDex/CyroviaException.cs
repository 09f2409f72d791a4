using System;

namespace TelviDex
{
    /// <summary>
    /// Exception type carrying an extra code of any type in CyroviaExCode.
    /// </summary>
    class CyroviaException : Exception
    {
        public CyroviaException() { }
        public CyroviaException(string message) : base(message)
        {
        }

        public object CyroviaExCode { get; set; }
    }
}
