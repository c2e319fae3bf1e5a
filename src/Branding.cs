/*
 * Each property returns the appSettings value whose key is that property's own name, so renaming a
 * property changes the key it reads.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    /// <summary>Labels, links and update addresses, read from the appSettings of App.config.</summary>
    static class Branding
    {
        public static string Link1Label => Setting();
        public static string Link1Destination => Setting();
        public static string Link2Label => Setting();
        public static string Link2Destination => Setting();
        public static string FirmwareXMLLocation => Setting();
        public static string SoftwareXMLLocation => Setting();

        /// <summary>
        /// CallerMemberName fills key with the calling property's name, e.g. Link1Label reads
        /// appSettings["Link1Label"]; a missing key gives null.
        /// </summary>
        static string Setting([CallerMemberName] string key = null) => ConfigurationManager.AppSettings[key];
    }
}
