// Stand-in for Windows' WMI service: a scope connects to a machine's entry in the JSON repository
// named by the environment variable WMI_REPOSITORY. Credentials and timeouts are kept, not checked.
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate }

    public enum AuthenticationLevel { PacketPrivacy }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public TimeSpan Timeout { get; set; }
        public AuthenticationLevel Authentication { get; set; }
    }

    public class ManagementScope
    {
        private readonly string path;
        private readonly ConnectionOptions options;

        public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
            this.options = options;
        }

        public bool IsConnected => Classes != null;

        /// <summary>The connected machine's classes: class name to an array of rows.</summary>
        internal JObject Classes { get; private set; }

        /// <summary>Reads the entry of the machine named in \\machine\namespace; "." is this machine.</summary>
        public void Connect()
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file))
                throw new COMException("The RPC server is unavailable. (WMI_REPOSITORY is not set)");
            var repository = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(file),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            string machine = path.TrimStart('\\').Split('\\')[0];
            Classes = repository.GetValue(machine, StringComparison.OrdinalIgnoreCase) as JObject
                ?? throw new COMException("The RPC server is unavailable.");
        }
    }
}
