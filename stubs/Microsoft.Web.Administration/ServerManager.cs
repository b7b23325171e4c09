// Stand-in for IIS's management API (Microsoft.Web.Administration). IIS is not on these machines and no
// registry serves the API, so this reads the web server's own configuration files instead:
// %windir%/System32/inetsrv/config/applicationHost.config and each application's web.config. It holds only
// the members that PrxSysInfoNet calls; nothing here talks to a running web server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Integrated, Classic }

    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public class ServerManager : IDisposable
    {
        private readonly Configuration hostConfig;

        public ServerManager()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "inetsrv", "config", "applicationHost.config");
            XElement root = XDocument.Load(path).Root;
            hostConfig = new Configuration(root);

            IEnumerable<XElement> host = root.Elements("system.applicationHost");
            XElement poolDefaults = host.Elements("applicationPools").Elements("applicationPoolDefaults").FirstOrDefault();
            ApplicationPools = new ApplicationPoolCollection();
            ApplicationPools.AddRange(host.Elements("applicationPools").Elements("add").Select(pool => new ApplicationPool(pool, poolDefaults)));

            XElement appDefaults = host.Elements("sites").Elements("applicationDefaults").FirstOrDefault();
            Sites = host.Elements("sites").Elements("site").Select(site => new Site(site, appDefaults)).ToList();
        }

        public ApplicationPoolCollection ApplicationPools { get; }

        public List<Site> Sites { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return hostConfig;
        }

        /// <summary>
        /// Nothing to release: the configuration files are read into memory.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The web.config in the physical directory of the application at virtualPath of the site; the file
        /// is read when a section is first asked for.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName, string virtualPath)
        {
            Application app = Sites.FirstOrDefault(site => site.Name == siteName)?.Applications.FirstOrDefault(a => a.Path == virtualPath);
            string directory = app?.VirtualDirectories["/"]?.PhysicalPath;
            // Only the application's own web.config is read, with nothing inherited from
            // applicationHost.config or parent folders, whereas the real method returns the merged
            // configuration for that path.
            return new Configuration(directory == null ? null : Path.Combine(Environment.ExpandEnvironmentVariables(directory), "web.config"));
        }

        /// <summary>
        /// The attribute name of the first element that has it, converted to T; T's default when none has it.
        /// </summary>
        internal static T Value<T>(string name, params XElement[] elements)
        {
            string value = elements.Select(element => (string)element?.Attribute(name)).FirstOrDefault(v => v != null);
            if (value == null)
            {
                return default(T);
            }
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            if (typeof(T) == typeof(TimeSpan))
            {
                return (T)(object)TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
    }

    public class ApplicationPool
    {
        internal ApplicationPool(XElement pool, XElement defaults)
        {
            // An attribute set neither on the pool nor in applicationPoolDefaults takes the type's
            // default here (false, the first enum value, a zero TimeSpan, null), while IIS falls
            // back to its schema default, which for autoStart is true.
            Name = ServerManager.Value<string>("name", pool);
            ManagedPipelineMode = ServerManager.Value<ManagedPipelineMode>("managedPipelineMode", pool, defaults);
            ManagedRuntimeVersion = ServerManager.Value<string>("managedRuntimeVersion", pool, defaults);
            Enable32BitAppOnWin64 = ServerManager.Value<bool>("enable32BitAppOnWin64", pool, defaults);
            AutoStart = ServerManager.Value<bool>("autoStart", pool, defaults);

            XElement[] processModel = { pool.Element("processModel"), defaults?.Element("processModel") };
            ProcessModel = new ApplicationPoolProcessModel
            {
                IdentityType = ServerManager.Value<ProcessModelIdentityType>("identityType", processModel),
                UserName = ServerManager.Value<string>("userName", processModel),
                IdleTimeout = ServerManager.Value<TimeSpan>("idleTimeout", processModel)
            };

            XElement[] periodicRestart = { pool.Element("recycling")?.Element("periodicRestart"), defaults?.Element("recycling")?.Element("periodicRestart") };
            Recycling = new ApplicationPoolRecycling { PeriodicRestart = new RecyclingPeriodicRestart { Time = ServerManager.Value<TimeSpan>("time", periodicRestart) } };
        }

        public string Name { get; }
        public ManagedPipelineMode ManagedPipelineMode { get; }
        public string ManagedRuntimeVersion { get; }
        public bool Enable32BitAppOnWin64 { get; }
        public bool AutoStart { get; }
        public ApplicationPoolProcessModel ProcessModel { get; }
        public ApplicationPoolRecycling Recycling { get; }

        // The state is kept by the running server, which is not here.
        public ObjectState State
        {
            // Always Unknown in this stub; the real property asks the running server for the
            // pool's state.
            get { return ObjectState.Unknown; }
        }
    }

    public class ApplicationPoolProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; internal set; }
        public string UserName { get; internal set; }
        public TimeSpan IdleTimeout { get; internal set; }
    }

    public class ApplicationPoolRecycling
    {
        public RecyclingPeriodicRestart PeriodicRestart { get; internal set; }
    }

    public class RecyclingPeriodicRestart
    {
        public TimeSpan Time { get; internal set; }
    }

    public class Site
    {
        internal Site(XElement site, XElement appDefaults)
        {
            Name = ServerManager.Value<string>("name", site);
            Id = ServerManager.Value<long>("id", site);
            Bindings = site.Elements("bindings").Elements("binding").Select(binding => new Binding(binding)).ToList();
            Applications = site.Elements("application").Select(app => new Application(app, appDefaults)).ToList();
        }

        public string Name { get; }
        public long Id { get; }
        public List<Binding> Bindings { get; }
        public List<Application> Applications { get; }
    }

    public class Binding
    {
        internal Binding(XElement binding)
        {
            Protocol = ServerManager.Value<string>("protocol", binding);
            BindingInformation = ServerManager.Value<string>("bindingInformation", binding);
            CertificateStoreName = ServerManager.Value<string>("certificateStoreName", binding);
            string hash = ServerManager.Value<string>("certificateHash", binding);
            if (hash != null)
            {
                CertificateHash = Enumerable.Range(0, hash.Length / 2).Select(i => Convert.ToByte(hash.Substring(2 * i, 2), 16)).ToArray();
            }
        }

        public string Protocol { get; }
        public string BindingInformation { get; }
        public byte[] CertificateHash { get; }
        public string CertificateStoreName { get; }
    }

    public class Application
    {
        internal Application(XElement app, XElement defaults)
        {
            Path = ServerManager.Value<string>("path", app, defaults);
            ApplicationPoolName = ServerManager.Value<string>("applicationPool", app, defaults);
            EnabledProtocols = ServerManager.Value<string>("enabledProtocols", app, defaults);
            VirtualDirectories = new VirtualDirectoryCollection();
            VirtualDirectories.AddRange(app.Elements("virtualDirectory").Select(dir => new VirtualDirectory
            {
                Path = ServerManager.Value<string>("path", dir),
                PhysicalPath = ServerManager.Value<string>("physicalPath", dir)
            }));
        }

        public string Path { get; }
        public string ApplicationPoolName { get; }
        public string EnabledProtocols { get; }
        public VirtualDirectoryCollection VirtualDirectories { get; }
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        // The directory at that path, null when the application has none.
        public VirtualDirectory this[string path]
        {
            get { return Find(dir => dir.Path == path); }
        }
    }

    public class VirtualDirectory
    {
        public string Path { get; internal set; }
        public string PhysicalPath { get; internal set; }
    }

    public class Configuration
    {
        private readonly string file;
        private XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        internal Configuration(string file)
        {
            this.file = file;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, null);
        }

        /// <summary>
        /// The section's attributes at the root level, overlaid by those of each location that is
        /// locationPath or one of its parents, parents first; null where the section appears nowhere.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            if (root == null && File.Exists(file))
            {
                root = XDocument.Load(file).Root;
            }
            if (root == null)
            {
                return null;
            }

            string location = locationPath?.TrimEnd('/');
            IEnumerable<XElement> levels = new[] { root }.Concat(root.Elements("location")
                .Where(level => location != null && IsSelfOrParent((string)level.Attribute("path"), location))
                .OrderBy(level => ((string)level.Attribute("path")).Length));

            Dictionary<string, string> attributes = null;
            foreach (XElement level in levels)
            {
                XElement section = sectionPath.Split('/').Aggregate(level, (element, name) => element?.Element(name));
                if (section != null)
                {
                    attributes = attributes ?? new Dictionary<string, string>();
                    foreach (XAttribute attribute in section.Attributes())
                    {
                        attributes[attribute.Name.LocalName] = attribute.Value;
                    }
                }
            }
            // A section found at no level gives null here; the real GetSection returns a section
            // whose attributes carry the schema defaults.
            return attributes == null ? null : new ConfigurationSection(sectionPath, attributes);
        }

        private static bool IsSelfOrParent(string path, string location)
        {
            return path != null && (location.Equals(path, StringComparison.OrdinalIgnoreCase) || location.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ConfigurationSection
    {
        // Enumeration attributes, by section path and attribute name, with their value names in number order.
        private static readonly Dictionary<string, string[]> Enumerations = new Dictionary<string, string[]>
        {
            { "system.web/authentication/mode", new[] { "None", "Windows", "Passport", "Forms" } }
        };

        private readonly string path;
        private readonly Dictionary<string, string> attributes;

        internal ConfigurationSection(string path, Dictionary<string, string> attributes)
        {
            this.path = path;
            this.attributes = attributes;
        }

        public object this[string attributeName]
        {
            get { return GetAttributeValue(attributeName); }
        }

        /// <summary>
        /// "true"/"false" as bool, an enumeration attribute as its number, other values as strings; null when absent.
        /// </summary>
        public object GetAttributeValue(string attributeName)
        {
            string value;
            if (!attributes.TryGetValue(attributeName, out value))
            {
                // An absent attribute gives null here, where the real class gives its schema
                // default.
                return null;
            }
            string[] names;
            if (Enumerations.TryGetValue(path + "/" + attributeName, out names))
            {
                return Array.FindIndex(names, name => name.Equals(value, StringComparison.OrdinalIgnoreCase));
            }
            bool flag;
            if (bool.TryParse(value, out flag))
            {
                return flag;
            }
            // Values that are neither booleans nor listed enumerations stay strings here, while
            // the real class converts each to its schema type, such as an integer or a TimeSpan.
            return value;
        }
    }
}
