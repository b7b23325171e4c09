using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Example;
using Proxy.Utility.PrxSysInfoNetLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The certificate and IIS reports, with a self-signed test certificate in LocalMachine/My for each test.
    /// </summary>
    public class ReportTests : IDisposable
    {
        private readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "test.cer"));
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart; only the IIS test creates it,
        /// hence the Exists check in Dispose.
        /// </summary>
        private readonly string windir = Path.Combine(Path.GetTempPath(), "prx-iis-" + Guid.NewGuid().ToString("N"));

        public ReportTests()
        {
            ChangeStore(store => store.Add(certificate));
        }

        public void Dispose()
        {
            ChangeStore(store => store.Remove(certificate));
            if (Directory.Exists(windir))
            {
                Directory.Delete(windir, true);
            }
        }

        private static void ChangeStore(Action<X509Store> change)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }

        /// <summary>
        /// The lines that a report writes, as the example program prints them, trailing spaces dropped.
        /// </summary>
        internal static string[] Report(Action<IPrxReportFile> job)
        {
            StringWriter writer = new StringWriter();
            job(new TextReportFile(writer));
            // Empty entries are dropped and line ends trimmed, so blank lines and trailing spaces
            // never affect the comparisons.
            return writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd()).ToArray();
        }

        [Fact]
        public void CertificateReportListsPersonalCertificateDetailsAndRootStore()
        {
            string[] lines = Report(new PrxSysInfoNet().DoCertificateReporting);

            int my = Array.IndexOf(lines, "=== Certificate Store: LocalMachine/My ===");
            int heading = Array.IndexOf(lines, "--- CN=PrxSysInfoNet Test Certificate ---");
            int root = Array.IndexOf(lines, "=== Certificate Store: LocalMachine/Root ===");
            // The store headings must come in this order, with the test certificate's heading
            // between them; on failure the first 40 lines are shown.
            Assert.True(my >= 0 && my < heading && heading < root, string.Join("\n", lines.Take(40)));
            // The certificate's details are the lines after its heading, up to the next minor or
            // major heading.
            string[] details = lines.Skip(heading + 1).TakeWhile(line => !line.StartsWith("---") && !line.StartsWith("===")).ToArray();
            Assert.Contains("Thumbprint: " + certificate.Thumbprint, details);
            // A .cer file carries only the public certificate, so the added certificate has no
            // private key.
            Assert.Contains("Has Private Key: No", details);
            Assert.Contains("Subject Alt Name: report.example.test", details);
            Assert.Contains("Subject Alt Name: www.report.example.test", details);
            Assert.Contains("Chain root thumbprint: " + certificate.Thumbprint + " (self-signed)", details);
        }

        [Fact]
        public void IisReportListsPoolsSitesBindingsAndAuthentication()
        {
            string config = Path.Combine(windir, "System32", "inetsrv", "config");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(Path.Combine(windir, "root"));
            Directory.CreateDirectory(Path.Combine(windir, "forms"));
            // Values GatewayPool leaves out come from applicationPoolDefaults: Classic pipeline,
            // 32-bit on, a 20-minute idle timeout, and a periodic restart of 1.05:00:30. That is 1
            // day 5 hours 30 seconds, or 1740.5 minutes, and is expected as 1740. The /forms
            // application names no pool, so it takes DefaultAppPool from applicationDefaults.
            File.WriteAllText(Path.Combine(config, "applicationHost.config"), @"<configuration>
  <system.applicationHost>
    <applicationPools>
      <add name='GatewayPool' managedRuntimeVersion='v4.0' autoStart='true'>
        <processModel identityType='SpecificUser' userName='gateway' />
      </add>
      <applicationPoolDefaults managedPipelineMode='Classic' enable32BitAppOnWin64='true'>
        <processModel idleTimeout='00:20:00' />
        <recycling><periodicRestart time='1.05:00:30' /></recycling>
      </applicationPoolDefaults>
    </applicationPools>
    <sites>
      <site name='Gateway Site' id='3'>
        <application path='/' applicationPool='GatewayPool'><virtualDirectory path='/' physicalPath='%windir%/root' /></application>
        <application path='/forms'><virtualDirectory path='/' physicalPath='%windir%/forms' /></application>
        <bindings>
          <binding protocol='http' bindingInformation='*:80:' />
          <binding protocol='https' bindingInformation='*:443:' certificateHash='0AFF10' certificateStoreName='My' />
          <binding protocol='https' bindingInformation='*:444:' certificateHash='" + certificate.Thumbprint + @"' certificateStoreName='My' />
          <binding protocol='HTTPS' bindingInformation='*:8443:' />
        </bindings>
      </site>
      <applicationDefaults applicationPool='DefaultAppPool' enabledProtocols='http' />
    </sites>
  </system.applicationHost>
  <system.webServer><security><authentication>
    <anonymousAuthentication enabled='true' />
    <basicAuthentication enabled='false' />
    <windowsAuthentication enabled='false' />
  </authentication></security></system.webServer>
  <location path='Gateway Site/forms'>
    <system.webServer><security><authentication><windowsAuthentication enabled='false' /><anonymousAuthentication enabled='false' /></authentication></security></system.webServer>
  </location>
  <location path='Gateway Site'>
    <system.webServer><security><authentication><windowsAuthentication enabled='true' /></authentication></security></system.webServer>
  </location>
</configuration>");
            // This web.config stops after an opening tag and is not well-formed; the test still
            // expects the report to finish and show Forms Auth: False for /.
            File.WriteAllText(Path.Combine(windir, "root", "web.config"), "<configuration><system.web>");
            File.WriteAllText(Path.Combine(windir, "forms", "web.config"), "<configuration><system.web><authentication mode='Forms' /></system.web></configuration>");
            // This is set for the whole process. ServerManager builds its applicationHost.config
            // path from it, and %windir% in the physical paths expands to this folder when
            // web.config is located, while the report prints the paths unexpanded.
            Environment.SetEnvironmentVariable("windir", windir);

            string[] lines = Report(new PrxSysInfoNet().DoIISReporting);

            // The certificate's detail lines depend on the certificate itself. They are therefore
            // taken from the output as found, from its Certificate line up to the next Binding,
            // checked for thumbprint and chain root, and spliced into the expected list.
            string[] found = lines.SkipWhile(line => !line.StartsWith("    Certificate: CN=PrxSysInfoNet")).TakeWhile(line => !line.StartsWith("  Binding")).ToArray();
            Assert.Contains("      Thumbprint: " + certificate.Thumbprint, found);
            Assert.Contains("      Chain root thumbprint: " + certificate.Thumbprint + " (self-signed)", found);
            // Authentication layers the root settings, then locations from shortest path to
            // longest. So / gets anonymous on and windows on from 'Gateway Site', while /forms
            // also takes 'Gateway Site/forms', which turns both off even though it comes first in
            // the file. Hash 0AFF10 matches no certificate, so an error line is expected; the
            // HTTPS binding without a hash expects << Not Selected >>.
            Assert.Equal(new[]
            {
                "--- Application Pools ---",
                "[Application Pool]",
                "  Name: GatewayPool",
                "  ManagedPipelineMode: Classic",
                "  ManagedRuntimeVersion: v4.0",
                "  Enable32BitAppOnWin64: True",
                "  IdentityType: SpecificUser",
                "  Username: gateway",
                "  AutoStart: True",
                "  State: Unknown",
                "  IdleTimeout: 00:20:00",
                "  PeriodicRestart (Minutes): 1740",
                "--- Web Sites ---",
                "[Web Site]",
                "  Name: Gateway Site",
                "  Id: 3",
                "  Binding:",
                "    BindingInformation: *:80:",
                "    Protocol: http",
                "  Binding:",
                "    BindingInformation: *:443:",
                "    Protocol: https",
                "    Certificate Hash: 0AFF10",
                "      ERROR: Unable to find certificate in store 'My'",
                "  Binding:",
                "    BindingInformation: *:444:",
                "    Protocol: https",
            }.Concat(found).Concat(new[]
            {
                "  Binding:",
                "    BindingInformation: *:8443:",
                "    Protocol: HTTPS",
                "    Certificate: << Not Selected >>",
                "  Application:",
                "    Path: /",
                "    ApplicationPoolName: GatewayPool",
                "    EnabledProtocol: http",
                "    PhysicalPath: %windir%/root",
                "    Authentication:",
                "      Anonymous Auth: True",
                "      Forms Auth: False",
                "      Basic Auth: False",
                "      Windows Auth: True",
                "  Application:",
                "    Path: /forms",
                "    ApplicationPoolName: DefaultAppPool",
                "    EnabledProtocol: http",
                "    PhysicalPath: %windir%/forms",
                "    Authentication:",
                "      Anonymous Auth: False",
                "      Forms Auth: True",
                "      Basic Auth: False",
                "      Windows Auth: False",
            }), lines);
        }
    }
}
