/*
 * Combines the application info given by the caller with operating system and library details,
 * which are read once when the object is built. These are serialized as appInfo, osInfo and
 * libInfo, and InternalLogger sends them in its console reports.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using JalvaRo.Model;
using Newtonsoft.Json;

namespace JalvaRo.Configuration
{
    /// <summary>
    /// The application given by the caller, with the machine and this library read as the client
    /// starts.
    /// </summary>
    public class DesktopContext
    {
        [JsonProperty(PropertyName = "appInfo")]
        public AppInfo AppInfo { get; }

        [JsonProperty(PropertyName = "osInfo")]
        public OSInfo OSInfo { get; }

        [JsonProperty(PropertyName = "libInfo")]
        public LibraryInfo LibraryInfo { get; }

        internal DesktopContext(AppInfo appInfo)
        {
            AppInfo = appInfo;
            var os = Environment.OSVersion;
            // Captures the platform, the OS version, the service pack, the processor count and
            // whether the OS is 64-bit.
            OSInfo = new OSInfo(os.Platform.ToString(), os.Version.ToString(), os.ServicePack, Environment.ProcessorCount, Environment.Is64BitOperatingSystem);
            var library = typeof(DesktopContext).Assembly.GetName();
            LibraryInfo = new LibraryInfo(library.Name, library.Version.ToString(), RuntimeInformation.FrameworkDescription);
        }
    }
}
