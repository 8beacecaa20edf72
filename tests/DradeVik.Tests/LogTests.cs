/*
 * Adds a TextWriterTraceListener to Trace for one test and removes it in finally, so no later
 * trace output lands in the StringWriter. Because the Log's owner is the test object, its lines
 * name LogTests.
 */
using System.Diagnostics;
using System.IO;
using DradeVik.Melrilin.Logger;
using Xunit;

namespace DradeVik.Tests
{
    public class LogTests
    {
        [Fact]
        public void WritesLevelOwnerAndMessageToTrace()
        {
            StringWriter lines = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                Log log = new Log(this);
                log.Error("read {0} of {1}", 3, "FID");
                log.Debug3("braces {0} stay");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Error LogTests: read 3 of FID", lines.ToString());
            Assert.Contains("Debug3 LogTests: braces {0} stay", lines.ToString());
        }
    }
}
