using System.Management;

namespace WorkerServiceACM_V5
{
    public static class DeviceIdentifier
    {
        // The machine's id, as WMI reports it
        public static string GetDeviceIdentifier()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            {
                foreach (ManagementObject product in searcher.Get())
                {
                    return product["UUID"]?.ToString() ?? string.Empty;
                }
            }
            return string.Empty;
        }
    }
}
