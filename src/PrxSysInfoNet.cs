using System;
using System.Data.SqlClient;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Configuration;
using System.Runtime.InteropServices;
using System.Text;

using System.Security.AccessControl;

using System.IO;

using Microsoft.Web.Administration;


namespace Proxy.Utility.PrxSysInfoNetLib
{
    /// <summary>
    /// COM-creatable implementation of IPrxSysInfoNet; each Do*Reporting method writes one section
    /// of the support report through the caller's IPrxReportFile.
    /// </summary>
    [Guid("F632320D-2910-11E2-A0AC-005056C00008")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrxSysInfoNet : IPrxSysInfoNet
    {
        /// <summary>
        /// Base indent step for report output; nested values use multiples of it (2, 4, 6 spaces
        /// for Indent_, 2*Indent_, 3*Indent_).
        /// </summary>
        private static int Indent_ = 2;

        public void DoCertificateReporting(IPrxReportFile ReportFile)
        {
            // Personal store gets full details including chain validation; the Root store lists
            // only name, expiry and thumbprint to keep the report short.
            ReportCertificateStore(ReportFile, StoreName.My, StoreLocation.LocalMachine, true);
            ReportCertificateStore(ReportFile, StoreName.Root, StoreLocation.LocalMachine, false);
        }

		/// <summary>
		/// Scan specified certificate store and report on the certificates found.  If the operation fails,
		/// the exception is reported in the output, but no exception is thrown.
		/// </summary>
		/// <param name="ReportFile">The report handler to which data will be written.</param>
		/// <param name="name">The certificate store name.</param>
		/// <param name="location">The certificate store location.</param>
		/// <param name="bIncludeDetails">If more detailed information is to be written to output, set to true.</param>
        public void ReportCertificateStore(IPrxReportFile ReportFile, StoreName name, StoreLocation location, bool bIncludeDetails)
        {
            // Format puts location first, so StoreName.My on LocalMachine prints
            // "LocalMachine/My".
            ReportFile.OutputMajorHeading(String.Format("Certificate Store: {1}/{0}", name, location));
            try
            {
                X509Store store = new X509Store(name, location);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cert = enumerator.Current;

                    ReportFile.OutputMinorHeading(cert.SubjectName.Name);
                    DumpCertificate(ReportFile, cert, 0, bIncludeDetails);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including one part way through the enumeration, ends this store's
                // listing with a single line; the caller continues with the next store.
                ReportFile.OutputString(String.Format("Unable to open store {0} on {1}", name, location), ex.Message, 0);
            }
        }

		/// <summary>
		/// Report IIS application pools and web sites.
		/// </summary>
		/// <param name="ReportFile">The report handler to which data will be written.</param>
        public void DoIISReporting(IPrxReportFile ReportFile)
        {
            // Reads the local web server configuration; constructing this requires the web server
            // management components and sufficient rights, and a failure here is not caught inside
            // this method.
            using (ServerManager mgr = new ServerManager())
            {
                ApplicationPoolCollection pools = mgr.ApplicationPools;

                ReportFile.OutputMinorHeading("Application Pools");
                try
                {
                    foreach (ApplicationPool pool in pools)
                    {
                        ReportFile.OutputSectionHeading("Application Pool", "", 0);

                        ReportFile.OutputString("Name", pool.Name, Indent_);
                        ReportFile.OutputString("ManagedPipelineMode", pool.ManagedPipelineMode.ToString(), Indent_);
                        ReportFile.OutputString("ManagedRuntimeVersion", pool.ManagedRuntimeVersion, Indent_);
                        ReportFile.OutputBoolean("Enable32BitAppOnWin64", pool.Enable32BitAppOnWin64, Indent_);
                        ReportFile.OutputString("IdentityType", pool.ProcessModel.IdentityType.ToString(), Indent_);
                        ReportFile.OutputString("Username", pool.ProcessModel.UserName, Indent_);
                        ReportFile.OutputBoolean("AutoStart", pool.AutoStart, Indent_);


                        try
                        {
                            // Reading State queries the running server and can throw even when
                            // configuration reads succeed, so it is isolated so the remaining pool
                            // fields are still reported.
                            ReportFile.OutputString("State", pool.State.ToString(), Indent_);
                        }
                        catch (System.Exception ex)
                        {
                            ReportFile.OutputString("State", String.Format("Exception occurred: {0}", ex.Message), Indent_);
                        }

                        ReportFile.OutputString("IdleTimeout", pool.ProcessModel.IdleTimeout.ToString(), Indent_);
                        // Truncated to whole minutes, so a restart interval of 90.5 minutes is shown
                        // as 90; zero means periodic restart is off.
                        ReportFile.OutputString("PeriodicRestart (Minutes)", ((int)(pool.Recycling.PeriodicRestart.Time.TotalMinutes)).ToString(), Indent_);
                    }
                }
                catch (System.Exception ex)
                {
                    ReportFile.OutputString("ApplicationPools", String.Format("Exception occurred: {0}", ex.Message), Indent_);
                }


                ReportFile.OutputMinorHeading("Web Sites");
                try
                {
                    foreach (Site site in mgr.Sites)
                    {
                        ReportFile.OutputSectionHeading("Web Site", "", 0);

                        ReportFile.OutputString("Name", site.Name, Indent_);
                        ReportFile.OutputString("Id", site.Id.ToString(), Indent_);
                        foreach (Binding binding in site.Bindings)
                        {
                            ReportFile.OutputString("Binding", "", Indent_);
                            ReportFile.OutputString("BindingInformation", binding.BindingInformation, 2 * Indent_);
                            ReportFile.OutputString("Protocol", binding.Protocol, 2 * Indent_);
                            // Case-insensitive match, so "HTTPS" bindings are also checked for a
                            // certificate.
                            if (0 == string.Compare(binding.Protocol, "https", true))
                            {
                                if (binding.CertificateHash != null)
                                {
                                    // Builds the uppercase hex thumbprint from the raw hash bytes,
                                    // e.g. bytes 0x0A,0xFF give "0AFF", matching the format Find
                                    // expects.
                                    StringBuilder Thumbprint = new StringBuilder();
                                    for (int i = 0; i < binding.CertificateHash.Length; ++i)
                                    {
                                        Thumbprint.AppendFormat("{0:X2}", binding.CertificateHash[i]);
                                    }

                                    try
                                    {
                                        X509Store store = new X509Store(binding.CertificateStoreName, StoreLocation.LocalMachine);
                                        store.Open(OpenFlags.ReadOnly);
                                        X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint.ToString(), false);
                                        if (certificates.Count > 0)
                                        {
                                            ReportFile.OutputString("Certificate", certificates[0].SubjectName.Name, 2 * Indent_);
                                            DumpCertificate(ReportFile, certificates[0], 3 * Indent_, true);
                                        }
                                        else
                                        {
                                            // Routes the "no match" case into the same catch as a
                                            // store open failure so both print the hash and the same
                                            // error line.
                                            throw new System.Exception();
                                        }
                                    }
                                    catch (System.Exception)
                                    {
                                        ReportFile.OutputString("Certificate Hash", Thumbprint.ToString(), 2 * Indent_);
                                        ReportFile.OutputString("ERROR", String.Format("Unable to find certificate in store '{0}'", binding.CertificateStoreName), 3 * Indent_);
                                    }
                                }
                                else
                                {
                                    ReportFile.OutputString("Certificate", "<< Not Selected >>", 2 * Indent_);
                                }
                            }
                        }

                        foreach (Microsoft.Web.Administration.Application app in site.Applications)
                        {
                            ReportFile.OutputString("Application", "", Indent_);

                            ReportFile.OutputString("Path", app.Path, 2 * Indent_);
                            ReportFile.OutputString("ApplicationPoolName", app.ApplicationPoolName, 2 * Indent_);
                            ReportFile.OutputString("EnabledProtocol", app.EnabledProtocols, 2 * Indent_);
                            // Indexing "/" assumes every application has a root virtual directory; if
                            // it does not, the exception ends the whole Sites section.
                            ReportFile.OutputString("PhysicalPath", app.VirtualDirectories["/"].PhysicalPath, 2 * Indent_);

                            ReportFile.OutputString("Authentication", "", 2 * Indent_);

                            Configuration hostConfig = mgr.GetApplicationHostConfiguration();
                            Configuration appConfig = mgr.GetWebConfiguration(site.Name, app.Path);
                            // Authentication sections are read at the applicationHost level for the
                            // location path "SiteName/AppPath", since they are usually locked there
                            // rather than set in web.config.
                            ConfigurationSection authSection = hostConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name + app.Path);
                            bool auth = (null != authSection) ? (bool)authSection["enabled"] : false;
                            ReportFile.OutputBoolean("Anonymous Auth", auth, 3 * Indent_);

                            authSection = null;
                            try
                            {
                                // Reading web.config can throw for a missing or malformed file; that
                                // case is reported as Forms Auth false instead of aborting the site
                                // list.
                                authSection = (null != appConfig) ? appConfig.GetSection("system.web/authentication") : null;
                            }
                            catch (System.Exception)
                            {
                            }

                            auth = (null != authSection) ? (AuthenticationMode)(authSection.GetAttributeValue("mode")) == AuthenticationMode.Forms : false;
                            ReportFile.OutputBoolean("Forms Auth", auth, 3 * Indent_);
                            authSection = hostConfig.GetSection("system.webServer/security/authentication/basicAuthentication", site.Name + app.Path);
                            auth = (null != authSection) ? (bool)authSection["enabled"] : false;
                            ReportFile.OutputBoolean("Basic Auth", auth, 3 * Indent_);
                            authSection = hostConfig.GetSection("system.webServer/security/authentication/windowsAuthentication", site.Name + app.Path);
                            auth = (null != authSection) ? (bool)authSection["enabled"] : false;
                            ReportFile.OutputBoolean("Windows Auth", auth, 3 * Indent_);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    ReportFile.OutputString("Sites", String.Format("Exception occurred: {0}", ex.Message), Indent_);
                }
            }
        }

		/// <summary>
		/// Parse the certificate subject alternate name extensions data to extract a set of names that are 
		/// associated with the certificate.
		/// </summary>
		/// <param name="frmtData">The formatted data associated with an alternate names extension.</param>
		/// <param name="names">A list object that will contain the names parsed from the data collection.</param>
        private static void ParseASNFmtData(string frmtData, List<string> names)
        {
            // Format(true) yields one name per line; splitting on both CR and LF with empty
            // entries removed handles CRLF endings.
            string[] dataLines = frmtData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in dataLines)
            {
                if (line.StartsWith("DNS Name", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("IP Address", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    // Only lines of the form "Label=value" with exactly one '=' are kept; a value
                    // containing '=' is skipped.
                    var values = line.Split('=');
                    if (2 == values.Length)
                    {
                        names.Add(values[1].Trim());
                    }
                }
            }
        }

		/// <summary>
		/// Verify that the provided certificate is properly chain built, that the root certificate is trusted,
		/// and retrieve the status object that tells why the validation failed (if it did).
		/// </summary>
		/// <param name="cert">The certificate to be validated.</param>
		/// <param name="useMachineContext">If this parameter is true, validate in the context of the computer rather than the user.</param>
		/// <param name="status">If the cert fails validation, contains the chain status information.</param>
		/// <param name="rootCertThumbprint">If validation succeeds, contains the thumbprint hash value for the root certificate in the cert chain.</param>
		/// <returns>True if the certificate is valid, false otherwise.</returns>
        private static bool ValidateCertificate(X509Certificate2 cert, bool useMachineContext, out X509ChainStatus[] status, out string rootCertThumbprint)
        {
            X509Chain chain = new X509Chain(useMachineContext);
            // Only the leaf certificate is checked for revocation, limiting online lookups to one
            // per certificate.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // Caps each online revocation or AIA fetch at 5 seconds so an offline server does not
            // stall the report.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 5);  // 5 seconds...

            bool valid = chain.Build(cert);
            int chainLength = chain.ChainElements.Count;
            if (chainLength > 0)
            {
                // The last chain element is the root; for a self-signed certificate it is the
                // certificate itself.
                rootCertThumbprint = chain.ChainElements[chainLength - 1].Certificate.Thumbprint;
            }
            else
            {
                rootCertThumbprint = "";
            }

            if (chain.ChainStatus != null)
            {
                // Copied before Reset, which clears the chain's state.
                status = (X509ChainStatus[])chain.ChainStatus.Clone();
            }
            else
            {
                status = null;
            }
            chain.Reset();

            return valid;
        }

		/// <summary>
		/// Report the listed properties of a certificate, reusing the IPrxReportFile interface.
		/// </summary>
		/// <param name="ReportFile">The report file handler to which the data will be written.</param>
		/// <param name="cert">The certificate whose properties are being reported on.</param>
		/// <param name="Indent">The number of space characters by which to indent the output.</param>
		/// <param name="bIncludeDetails">If more detailed information is to be written to output, set to true.</param>
        public static void DumpCertificate(IPrxReportFile ReportFile, X509Certificate2 cert, int Indent, bool bIncludeDetails)
        {
            try
            {
                ReportFile.OutputString("Friendly Name", cert.FriendlyName, Indent);
                if (bIncludeDetails)
                {
                    ReportFile.OutputString("Valid From", cert.NotBefore.ToLocalTime().ToString(), Indent);
                }
                ReportFile.OutputString("Valid Until", cert.NotAfter.ToLocalTime().ToString(), Indent);
                ReportFile.OutputString("Thumbprint", cert.Thumbprint, Indent);
                if (bIncludeDetails)
                {
                    ReportFile.OutputString("Has Private Key", cert.HasPrivateKey ? "Yes" : "No", Indent);

                    X509ExtensionEnumerator extensions = cert.Extensions.GetEnumerator();
                    while (extensions.MoveNext())
                    {
                        X509Extension ext = extensions.Current;
                        if (ext.Oid.FriendlyName == "Key Usage")
                        {
                            X509KeyUsageExtension keyusage = (X509KeyUsageExtension)ext;
                            ReportFile.OutputString("Key Usage", keyusage.KeyUsages.ToString(), Indent);
                        }
                        else if (ext.Oid.FriendlyName == "Enhanced Key Usage")
                        {
                            X509EnhancedKeyUsageExtension enhancedkeyusage = (X509EnhancedKeyUsageExtension)ext;
                            OidEnumerator enumerator = enhancedkeyusage.EnhancedKeyUsages.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                Oid o = enumerator.Current;
                                ReportFile.OutputString("Enh Key Usage", o.FriendlyName + "(" + o.Value + ")", Indent);
                            }
                        }
                        else if (ext.Oid.FriendlyName == "Subject Alternative Name")
                        {
                            AsnEncodedData asnData = new AsnEncodedData(ext.Oid, ext.RawData);
                            string frmtdData = asnData.Format(true);

                            List<string> foundValues = new List<string>();
                            ParseASNFmtData(frmtdData, foundValues);

                            foreach (var newName in foundValues)
                            {
                                ReportFile.OutputString("Subject Alt Name", newName, Indent);
                            }
                        }
                    }

                    // is the certificate valid??  Is the certificate chain good?
                    X509ChainStatus[] chainStatus = null;
                    string chainRootForUse;
                    bool bValidChain = ValidateCertificate(cert, true, out chainStatus, out chainRootForUse);
                    if (!string.IsNullOrEmpty(chainRootForUse))
                    {
                        // Thumbprints are compared case-insensitively because they are hex strings
                        // whose case may differ.
                        if (chainRootForUse.ToLower() == cert.Thumbprint.ToLower())
                        {
                            ReportFile.OutputString("Chain root thumbprint", chainRootForUse + " (self-signed)", Indent);
                        }
                        else
                        {
                            ReportFile.OutputString("Chain root thumbprint", chainRootForUse, Indent);
                        }
                    }
                    if (!bValidChain)
                    {
                        // chainStatus comes from ValidateCertificate and may be null; a null here
                        // throws and is reported by the catch below.
                        foreach (var status in chainStatus)
                        {
                            ReportFile.OutputString("Status", status.StatusInformation, Indent);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Full exception text, including stack, goes into the report; certificate errors
                // never propagate to the caller.
                ReportFile.OutputString("Error accessing cert", ex.ToString(), Indent);
            }
        }

		/// <summary>
		/// Generate a SQL connection string based on the SQL instance, whether integrated authentication or SQL authentication should
		/// be used, and then optionally the username and password to be supplied in the connection string.
		/// </summary>
		/// <param name="DbInstanceName">The SQL instance name returned from SQLServerEnumeration interface</param>
		/// <param name="SqlAuthentication">When true SqlAuthentication specified with Username and Password</param>
		/// <param name="Username">When SqlAuthentication specified, this is the username</param>
		/// <param name="Password">When SqlAuthentication specified, this is the password</param>
		/// <param name="DbName">The name of the database to target, by default RemoteControlGatewayDb </param>
		/// <returns>The connection string</returns>

        public static string GenerateConnectionString(
			string DbInstanceName, 
			bool SqlAuthentication, 
			string Username, 
			string Password,
			string DbName = "")
        {
            SqlConnectionStringBuilder SqlConnectionStringBuilder = new SqlConnectionStringBuilder();

            // Two-minute timeout, so an unreachable server can hold the report for that long on
            // Open.
            SqlConnectionStringBuilder.ConnectTimeout = 120;
            SqlConnectionStringBuilder.DataSource = DbInstanceName;

            //default to a specific database?
            if (DbName == "")
            {
                // An empty DbName selects the gateway's default database; null is not treated as
                // empty.
                DbName = "RemoteControlGatewayDb";
            }
            SqlConnectionStringBuilder.InitialCatalog = DbName;

            //integrated security is the default _unless_ SQL authentication is specified
            SqlConnectionStringBuilder.IntegratedSecurity = !SqlAuthentication;

            // Credentials are written even with integrated security; callers pass empty strings
            // when SQL authentication uses an SqlCredential instead.
            SqlConnectionStringBuilder.UserID = Username;
            SqlConnectionStringBuilder.Password = Password;

            return SqlConnectionStringBuilder.ToString();
        }

		/// <summary>
		/// Convenience - a helper function to simplify reading name/value pairs from a SQL database.
		/// Reads the data specified by the SQL command and appends the name/value pairs into a collection.
		/// </summary>
		/// <param name="command">The SQL command to retrieve the data (a settings data table)</param>
		/// <param name="settingNameColumn">The column in the data table containing the name</param>
		/// <param name="settingValueColumn">The column in the data table containing the value</param>
		/// <param name="settingCollection">[in, out] On entry, the existing collection that the data will be read into.</param>
        private static void ReadSetting(SqlCommand command, string settingNameColumn, string settingValueColumn, ref ProxyNameValuePairCollection settingCollection)
        {
            using (SqlDataReader reader = command.ExecuteReader())
            {
                // With no rows nothing is added and the collection is left as passed in.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns DBNull into an empty string, so NULL values
                        // appear as blanks.
                        settingCollection.Add(new ProxyNameValuePair(Convert.ToString(reader[settingNameColumn]), Convert.ToString(reader[settingValueColumn])));
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }
        }

		/// <summary>
		/// A helper function to simplify reading a table row from a SQL database.
		/// Reads the data specified by the SQL command and appends the row data to the collection.
		/// </summary>
		/// <param name="command">The SQL command to retrieve the data (a settings data table)</param>
		/// <param name="settingValueColumn">The columns to be read from the result set.</param>
		/// <param name="rowCollection">[in, out] On entry, the existing collection that the data will be read into.</param>
        private static void ReadMultiSetting(SqlCommand command, string[] settingValueColumn, ref ProxyRowCollection rowCollection)
        {
            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ProxyRow row = new ProxyRow();
                        foreach (var colName in settingValueColumn)
                        {
                            // Each listed column must exist in the result set; a missing name
                            // throws and, with no catch here, aborts DoSQLReporting.
                            row.Properties.Add(new ProxyNameValuePair(colName, Convert.ToString(reader[colName])));
                        }
                        rowCollection.Add(row);
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }
        }

		/// <summary>
		/// Query the provided SQL connection information to retrieve and report on various settings from the RCG database.
		/// </summary>
		/// <param name="ReportFile">The report file handler to which the data will be written.</param>
		/// <param name="SQLInstance">The name of the SQL instance.</param>
		/// <param name="SQLDatabase">The name of the database to query.</param>
		/// <param name="SQLAuthenticationType">The type of authentication to use when opening the connection.</param>
		/// <param name="Username">The username to supply when SQL authentication is selected.</param>
		/// <param name="Password">The password to supply when SQL authentication is selected.</param>
        public void DoSQLReporting(IPrxReportFile ReportFile, string SQLInstance, string SQLDatabase, int SQLAuthenticationType, string Username, string Password)
        {
            ReportFile.OutputMinorHeading("Select Database Tables");

            ReportFile.OutputSectionHeading("Connection Information", "", 0);
            ReportFile.OutputString("Server", SQLInstance, Indent_);
            ReportFile.OutputString("Database", SQLDatabase, Indent_);
            ReportFile.OutputString("Authentication", (0 != SQLAuthenticationType) ? "SQL" : "Integrated", Indent_);
            ReportFile.OutputString("Username", Username, Indent_);
            // The password is never written; only whether one was given. A null Password throws
            // here.
            ReportFile.OutputString("Password", (0 < Password.Length) ? "**********" : "", Indent_);

            SqlConnection sqlConnection = new SqlConnection();

            // Any non-zero type means SQL authentication, matching the "SQL" label above.
            if (0 != SQLAuthenticationType)
            {
                // Username and password stay out of the connection string; they are supplied
                // through SqlCredential, which cannot be combined with a string that already holds
                // them.
                sqlConnection.ConnectionString = GenerateConnectionString(SQLInstance, true, "", "", SQLDatabase);

                SecureString securePassword = new SecureString();
                foreach (Char ch in Password)
                    securePassword.AppendChar(ch);
                // SqlCredential requires a read-only SecureString.
                securePassword.MakeReadOnly();

                sqlConnection.Credential = new SqlCredential(Username, securePassword);
            }
            else
            {
                sqlConnection.ConnectionString = GenerateConnectionString(SQLInstance, false, Username, Password, SQLDatabase);
            }

            try
            {
                sqlConnection.Open();
            }
            catch (System.Exception ex)
            {
                ReportFile.OutputString("Connection Status", String.Format("Exception occurred: {0}", ex.Message), Indent_);
                // Without a connection the remaining table sections are skipped; only the
                // connection error is reported.
                return;
            }

            try
            {
                ReportFile.OutputSectionHeading("SQL @@VERSION", "", 0);
                ProxyNameValuePairCollection settingCollection = new ProxyNameValuePairCollection();
                // Reuses the name/value reader by aliasing the server version as a single
                // ConfigKey/ConfigValue row.
                ReadSetting(new SqlCommand("select N'Version' ConfigKey, @@version ConfigValue")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, "ConfigKey", "ConfigValue", ref settingCollection);
                foreach (var pair in settingCollection)
                {
                    ReportFile.OutputString(pair.Name, pair.Value, Indent_);
                }

                ReportFile.OutputSectionHeading("PrxComponent", "", 0);
                ProxyRowCollection multiSettingCollection = new ProxyRowCollection();
                ReadMultiSetting(new SqlCommand("Select * from PrxComponent")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, new string[] { "ComponentId", "ComponentType", "ServerName", "RunAs", "ComponentVersion", "InstallDate", "InstalledBy" }, ref multiSettingCollection);
                foreach (var row in multiSettingCollection)
                {
                    ReportFile.OutputString("Row", "", Indent_);
                    foreach (var pair in row.Properties)
                    {
                        ReportFile.OutputString(pair.Name, pair.Value, 2 * Indent_);
                    }
                }

                ReportFile.OutputSectionHeading("PrxGateway", "", 0);
                multiSettingCollection = new ProxyRowCollection();
                ReadMultiSetting(new SqlCommand("Select * from PrxGateway")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, new string[] { "GatewayId" }, ref multiSettingCollection);
                foreach (var row in multiSettingCollection)
                {
                    foreach (var pair in row.Properties)
                    {
                        ReportFile.OutputString(pair.Name, pair.Value, Indent_);
                    }
                }

                ReportFile.OutputSectionHeading("PrxConfiguration", "", 0);
                settingCollection = new ProxyNameValuePairCollection();
                ReadSetting(new SqlCommand("Select * from PrxConfiguration")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, "ConfigKey", "ConfigValue", ref settingCollection);
                foreach (var pair in settingCollection)
                {
                    ReportFile.OutputString(pair.Name, pair.Value, Indent_);
                }

                ReportFile.OutputSectionHeading("PrxPIMSetting", "", 0);
                settingCollection = new ProxyNameValuePairCollection();
                // Restricted to a fixed list of setting names so only these settings appear in the
                // report.
                ReadSetting(new SqlCommand("Select * from PrxPIMSetting where SettingName in ('IdentityManagerRoot', 'WebConsoleRootInternal', 'WebConsoleRootExternal', 'ExternalLoginAllowed', 'RequireLDAPS', 'UseAzureAD', 'AzureADDomain', 'AllowMasterSSO', 'UseLocalDomain', 'PreferUPNname')")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, "SettingName", "SettingValue", ref settingCollection);
                foreach (var pair in settingCollection)
                {
                    ReportFile.OutputString(pair.Name, pair.Value, Indent_);
                }

                ReportFile.OutputSectionHeading("PrxGatewaySetting", "", 0);
                settingCollection = new ProxyNameValuePairCollection();
                ReadSetting(new SqlCommand("Select * from PrxGatewaySetting")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, "SettingName", "SettingValue", ref settingCollection);
                foreach (var pair in settingCollection)
                {
                    ReportFile.OutputString(pair.Name, pair.Value, Indent_);
                }

                ReportFile.OutputSectionHeading("PrxGatewayProtStatus", "", 0);
                multiSettingCollection = new ProxyRowCollection();
                ReadMultiSetting(new SqlCommand("Select * from PrxGatewayProtStatus")
                {
                    Connection = sqlConnection,
                    CommandType = System.Data.CommandType.Text
                }, new string[] { "ProtocolName", "ActualPort", "StartupPort", "PrimaryAddress", "FullAddress", "ListenerAddressBindings", "ProtocolStatus" }, ref multiSettingCollection);
                foreach (var row in multiSettingCollection)
                {
                    ReportFile.OutputString("Row", "", Indent_);
                    foreach (var pair in row.Properties)
                    {
                        ReportFile.OutputString(pair.Name, pair.Value, 2 * Indent_);
                    }
                }
            }
            finally
            {
                // Released even when a query throws; the exception still reaches the caller.
                sqlConnection.Close();
                sqlConnection.Dispose();
            }
        }

    }
}
