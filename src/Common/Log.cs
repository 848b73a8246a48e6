/*
 * Writes diagnostic messages prefixed "OML: " to the trace listeners, gated by a TraceSwitch named
 * "Debug", and rotates log files before pointing the default listener at a new one. Calls to the
 * trace methods are removed unless the calling code is built with TRACE or DEBUG defined.
 * SetLogFile keeps up to ten older files, numbered 1 to 10, beside the current one.
 */
using System.Diagnostics;
using System.IO;

namespace TelmeLix.Common
    {
    public static class Log
        {
        private const bool Traceable = true;

        /// <summary>
        /// TraceInfo holds when the switch level is Info or Verbose, and TraceError holds when it
        /// is Error or above. The level comes from the switch named "Debug" in the application
        /// configuration.
        /// </summary>
        public static TraceSwitch DebugSwitch = new TraceSwitch("Debug", "Log debug information");

        public static BooleanSwitch ErrorSwitch = new BooleanSwitch("Error", "Display UI information about errors");

        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceInformation(string message)
            {
            if (DebugSwitch.TraceInfo)
                {
                Trace.TraceInformation("OML: " + message);
                }
            }

        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceInformation(string message, params object[] args)
            {
            if (DebugSwitch.TraceInfo)
                {
                Trace.TraceInformation("OML: " + message, args);
                }
            }

        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceError(string message)
            {
            if (DebugSwitch.TraceError)
                {
                Trace.TraceError("OML: " + message);
                }
            }

        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceError(string message, params object[] args)
            {
            if (DebugSwitch.TraceError)
                {
                Trace.TraceError("OML: " + message, args);
                }
            }

        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void Fail(string message, string details)
            {
            if (DebugSwitch.TraceError)
                {
                Trace.Fail("OML: " + message, details);
                }
            }

        /// <summary>
        /// For C:\logs\oml.log the base is C:\logs\oml and the extension is .log. oml.10.log is
        /// deleted, oml.9.log through oml.1.log each move up one number, and oml.log becomes
        /// oml.1.log.
        /// </summary>
        public static void SetLogFile(string fileName)
            {
            var extension = Path.GetExtension(fileName);
            var fullpath = Path.Combine(
              Path.GetDirectoryName(fileName),
              Path.GetFileNameWithoutExtension(fileName)
              );

            //Move log files to ensure we keep last 10
            Log.TraceInformation("Adding logfile: {0}", fileName);

            if (File.Exists(string.Format("{0}.{1}{2}", fullpath, 10, extension)))
                {
                File.Delete(string.Format("{0}.{1}{2}", fullpath, 10, extension));
                }
            // Counting down frees each target before the lower file moves onto it; 9 moves to 10
            // first, so no File.Move finds its destination taken.
            for (var nr = 9; nr > 0; nr--)
                {
                var previous = string.Format("{0}.{1}{2}", fullpath, nr, extension);
                if (File.Exists(previous))
                    {
                    Log.TraceInformation("Moving old logfile: {0}", previous);
                    File.Move(previous, string.Format("{0}.{1}{2}", fullpath, nr + 1, extension));
                    }
                }
            //Move the latest to the first entry
            if (File.Exists(fileName))
                {
                File.Move(fileName, string.Format("{0}.{1}{2}", fullpath, 1, extension));
                }

            // The thread id is added to the listener's output, and the file name is set only when
            // that listener is a DefaultTraceListener. The trace messages above were written
            // before the switch to the new file.
            var listener = Trace.Listeners["Default"];
            listener.TraceOutputOptions |= TraceOptions.ThreadId;
            var defaultListener = listener as DefaultTraceListener;
            if (defaultListener != null)
                {
                defaultListener.LogFileName = fileName;
                }
            }
        }
    }
