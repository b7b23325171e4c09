using System;

using System.Runtime.InteropServices;

namespace Proxy.Utility.PrxSysInfoNetLib
{
    /// <summary>
    /// COM interface for the report entry points; its GUID and member order form the COM contract
    /// with existing callers.
    /// </summary>
    [Guid("F632355E-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    public interface IPrxSysInfoNet
    {
        // Report on IIS for sites and application pools
        void DoIISReporting(IPrxReportFile ReportFile);

        // Report on SQL tables that collect RCG information
        void DoSQLReporting(
            IPrxReportFile ReportFile,
            string SQLInstance,
            string SQLDatabase,
            int SQLAuthenticationType,
            string Username,
            string Password
        );

        // Report on the certificates on the local machine
        void DoCertificateReporting(IPrxReportFile ReportFile);
    }
}
