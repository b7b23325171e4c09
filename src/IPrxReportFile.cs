/*
 * A COM-visible interface through which the system-info reporter writes its report: headings mark
 * structure, and label/value lines carry the data with an optional indent.
 */
using System;
using System.Runtime.InteropServices;

namespace Proxy.Utility.PrxSysInfoNetLib
{
    [Guid("F632355D-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrxReportFile
    {
        void OutputMinorHeading(string Label);
        /// <summary>
        /// Callers pass Indent 0 for section headings and Indent_ (2) or its multiples for the
        /// nested entries beneath them.
        /// </summary>
        void OutputSectionHeading(string Annotation, string Label, Int32 Indent = 0);
        void OutputMessage(string Label);
        void OutputString(string Label, string Value, Int32 Indent = 0);
        void OutputBoolean(string Label, bool Value, Int32 Indent = 0);
        void OutputLong (string Label, Int32 Value, Int32 Indent = 0);

        void OutputMajorHeading(string Label);
    }
}
