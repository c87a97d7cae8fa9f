// Stand-in for Windows WMI (System.Management), which exists only on Windows.
// The searcher answers one object whose every property is this machine's id,
// read from the file in which Linux keeps it.
namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObject[] Get()
        {
            return new[] { new ManagementObject(File.ReadAllText("/etc/machine-id").Trim()) };
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string machineId;

        public ManagementObject(string machineId)
        {
            this.machineId = machineId;
        }

        public object this[string propertyName] => machineId;
    }
}
