/*
 * Writes timestamped lines to System.Diagnostics.Trace, but only when a "Trace" folder exists in
 * the application's base directory; #define TRACE makes the conditional Trace.WriteLine calls
 * compile. The folder check runs once, on construction or on the first TRACE call. Each line
 * carries the time since the previous line, the text, a fixed file label and the caller's line
 * number.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.IO;

	internal class Trace 
	{
        private static string _traceFolder;
        private static DateTime _lastTime;
        private static bool _enabled = false;
        private static bool _init = false;
        internal Trace()
        {
            Init();
        }

        private static void Init()
        {
            // BaseDirectory normally ends in a separator, so GetDirectoryName yields the base
            // folder itself.
            _traceFolder = System.IO.Path.GetDirectoryName( AppDomain.CurrentDomain.BaseDirectory);
            _traceFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            _traceFolder = _traceFolder + System.IO.Path.DirectorySeparatorChar + "Trace";
            DirectoryInfo di = new DirectoryInfo(_traceFolder);
            _enabled = di.Exists;
            _lastTime = DateTime.Now;
            _init = true;
        }

		internal static void TRACE(int level, string text)
		{
            if( _init==false )
                Init();
            if( _enabled == false)
                return;
			DateTime now = DateTime.Now;
			TimeSpan delta = now - _lastTime;
			_lastTime = now;
			string note = string.Empty;
            // Frame 1 is the method that called TRACE; its line number reads 0 when no debug
            // symbols are available.
            StackFrame frame = new StackFrame(1, true);
            string file = "SCard.dll";
            int line = frame.GetFileLineNumber();
            if( delta.TotalSeconds > 9)
            {
                // Above nine seconds the gap is printed in seconds, e.g. 12.3 s with format "
                // 000" gives "  012".
                note = String.Format("{0:dd:MM.yy HH:mm:ss.fffff} [+{1:  000} sec] TRACE: {2}\t\t{3}:{4}", now, delta.TotalSeconds, text, file, line);
            }
            else
            {
			    // Ticks/10 is microseconds, e.g. a 2.5 ms gap gives 2500, printed with the literal
			    // spaces as "0 002 500".
			    note = String.Format("{0:dd:MM.yy HH:mm:ss.fffff} [+{1:0 000 000}] TRACE: {2}\t\t{3}:{4}", now, delta.Ticks/10, text, file, line);
            }
			System.Diagnostics.Trace.WriteLine(note);
		}
	}
