/*
 * Queries WMI for system and hardware details and flattens the first returned object into a
 * name-to-value dictionary. The four fixed-class getters and the filtered adapter getter all go
 * through ReadFirst.
 */
using System.Collections.Generic;
using System.Management;

namespace NortaTo
{
    /// <summary>
    /// Each method gives the properties of the first WMI instance of its class, or null when there
    /// is none.
    /// </summary>
    public static class WMIReader
    {
        public static Dictionary<string, object> Get_Win32_ComputerSystem()
        {
            return ReadFirst("SELECT * FROM Win32_ComputerSystem");
        }

        public static Dictionary<string, object> Get_Win32_Processor()
        {
            return ReadFirst("SELECT * FROM Win32_Processor");
        }

        public static Dictionary<string, object> Get_Win32_Bios()
        {
            return ReadFirst("SELECT * FROM Win32_BIOS");
        }

        public static Dictionary<string, object> Get_Win32_BaseBoard()
        {
            return ReadFirst("SELECT * FROM Win32_BaseBoard");
        }

        /// <summary>
        /// The VPN's TAP adapter.
        /// </summary>
        public static Dictionary<string, object> Get_Win32_NetworkAdapter()
        {
            // Filters adapters by driver service name, so the result is null when no such adapter
            // is present.
            return ReadFirst("SELECT * FROM Win32_NetworkAdapter WHERE ServiceName = 'tap0901'");
        }

        static Dictionary<string, object> ReadFirst(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                // The return inside the loop stops at the first instance, and the using block
                // disposes the searcher on the way out.
                foreach (ManagementBaseObject instance in searcher.Get())
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>();
                    foreach (PropertyData property in instance.Properties)
                    {
                        // Values keep the types WMI gives them and may be null; if a name repeats,
                        // the last value wins.
                        properties[property.Name] = property.Value;
                    }
                    return properties;
                }
            }
            // Reached only when the query returned no instances.
            return null;
        }
    }
}
