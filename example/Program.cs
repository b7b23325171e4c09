/*
 * Command-line front end that writes one of three system reports to standard output. It picks the
 * job from the first argument and hands a TextReportFile over Console.Out to the matching
 * PrxSysInfoNet method. It returns 0, or prints usage and returns 1 when the arguments fit no job.
 */
using System;
using System.IO;
using Proxy.Utility.PrxSysInfoNetLib;

namespace Example
{
    /// <summary>
    /// The calling program's part of the report: writes each call as one line, headings marked and
    /// "Label: Value" indented by Indent spaces.
    /// </summary>
    public class TextReportFile : IPrxReportFile
    {
        private readonly TextWriter writer;

        public TextReportFile(TextWriter writer)
        {
            this.writer = writer;
        }

        public void OutputMajorHeading(string Label) { writer.WriteLine("=== " + Label + " ==="); }
        public void OutputMinorHeading(string Label) { writer.WriteLine("--- " + Label + " ---"); }
        public void OutputSectionHeading(string Annotation, string Label, Int32 Indent = 0) { writer.WriteLine(new string(' ', Indent) + "[" + Annotation + "] " + Label); }
        public void OutputMessage(string Label) { writer.WriteLine(Label); }
        public void OutputString(string Label, string Value, Int32 Indent = 0) { writer.WriteLine(new string(' ', Indent) + Label + ": " + Value); }
        /// <summary>
        /// bool.ToString gives "True" or "False", so a true value labelled AutoStart at Indent 2
        /// prints as "  AutoStart: True".
        /// </summary>
        public void OutputBoolean(string Label, bool Value, Int32 Indent = 0) { OutputString(Label, Value.ToString(), Indent); }
        public void OutputLong(string Label, Int32 Value, Int32 Indent = 0) { OutputString(Label, Value.ToString(), Indent); }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            IPrxReportFile report = new TextReportFile(Console.Out);
            PrxSysInfoNet sysInfo = new PrxSysInfoNet();
            // With no arguments the job is empty and falls through to the usage message.
            string job = args.Length > 0 ? args[0] : "";
            if (job == "certificates")
            {
                sysInfo.DoCertificateReporting(report);
            }
            else if (job == "iis")
            {
                sysInfo.DoIISReporting(report);
            }
            else if (job == "sql" && args.Length == 6)
            {
                // The sql job needs exactly five values after its name. AUTHTYPE goes through
                // int.Parse, which throws on text that is not a whole number instead of printing
                // usage.
                sysInfo.DoSQLReporting(report, args[1], args[2], int.Parse(args[3]), args[4], args[5]);
            }
            else
            {
                Console.Error.WriteLine("usage: Example.exe certificates | iis | sql SERVER DATABASE AUTHTYPE USERNAME PASSWORD");
                return 1;
            }
            return 0;
        }
    }
}
