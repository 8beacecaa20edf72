/*
 * Writes log lines through System.Diagnostics.Trace, so they reach whatever trace listeners are
 * registered. Each Log takes its owner's runtime type name once, at construction, and puts a level
 * word and that name before every message, as in "Error LogTests: read 3 of FID".
 */
using System;

namespace DradeVik.Melrilin.Logger
{
    /// <summary>
    /// logger of an owner; each call writes one line: level, owner's type name and message
    /// </summary>
    public class Log
    {
        private readonly string owner;

        public Log(object owner)
        {
            this.owner = owner.GetType().Name;
        }

        public void Error(string format, params object[] args) { Write("Error", format, args); }
        public void Warning(string format, params object[] args) { Write("Warning", format, args); }
        public void Debug(string format, params object[] args) { Write("Debug", format, args); }
        public void Debug2(string format, params object[] args) { Write("Debug2", format, args); }
        public void Debug3(string format, params object[] args) { Write("Debug3", format, args); }

        private void Write(string level, string format, object[] args)
        {
            // With no arguments the format is written as it is, so a lone "{0}" stays literal
            // instead of making String.Format throw a FormatException.
            string message = args.Length > 0 ? String.Format(format, args) : format;
            System.Diagnostics.Trace.WriteLine(String.Format("{0} {1}: {2}", level, owner, message));
        }
    }
}
