/*
 * Writes a trace line with a sortable local timestamp, under category Error or Info.
 */
using System;
using System.Diagnostics;

namespace TalbeNia.Shared
{
    public static class SystemLogger
    {
        public static void WriteLine(string message, bool isError)
        {
            Trace.WriteLine(DateTime.Now.ToString("s") + " " + message, isError ? "Error" : "Info");
        }
    }
}
