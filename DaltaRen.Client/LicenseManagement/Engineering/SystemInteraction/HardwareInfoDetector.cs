/*
 * Derives a machine identifier from WMI data and lists network adapter MAC addresses, caching both
 * in static fields so every instance and caller in the process shares the first computed values.
 * DetectHardwareId asks GetHardwareInfo for five class and property pairs in a fixed order, joins
 * the first non-null value of each and returns the lowercase MD5 hash of the result.
 * GetHardwareInfo turns missing instances and exceptions into empty strings, so a failed lookup
 * only shortens the hashed input instead of stopping detection.
 */
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Contract.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DaltaRen.Client.LicenseManagement.Engineering.SystemInteraction
{
    [Export(typeof(IHardwareInfoDetector))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class HardwareInfoDetector : IHardwareInfoDetector
    {
        /// <summary>
        /// Static, so the value outlives any one instance; null means not yet computed, and once
        /// set it is never reset for the life of the process.
        /// </summary>
        private static string hardwareId;
        private static string[] macAddresses;
        private readonly ILogger logger;

        [ImportingConstructor]
        public HardwareInfoDetector(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.GetLogger(typeof(HardwareInfoDetector));
        }

        public string HardwareId
        {
            get
            {
                // DetectHardwareId always returns a non-null string, so after the first read this
                // branch is skipped, even when the stored result is the fallback value.
                if (hardwareId == null)
                {
                    hardwareId = DetectHardwareId();
                }
                return hardwareId;
            }
        }

        public string[] MacAddress
        {
            get
            {
                if (macAddresses == null)
                {
                    // Only NotImplementedException is absorbed and cached as an empty array; any
                    // other exception from WMI reaches the caller and leaves the cache null, so
                    // the next read tries again.
                    try
                    {
                        macAddresses = DetectMacAddresses();
                    }
                    catch (NotImplementedException)
                    {
                        // WMI is missing on Mono.
                        macAddresses = new string[0];
                    }
                }
                return macAddresses;
            }
        }

        /// <summary>
        /// Because of the break after the first add, the result holds at most one address: the
        /// first adapter configuration whose MacAddress is non-null, with colons turned into
        /// dashes, so 0A:0B:0C becomes 0A-0B-0C.
        /// </summary>
        private static string[] DetectMacAddresses()
        {
            var list = new List<string>();
            var networkInterface = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (var networkAdapter in networkInterface.GetInstances())
            {
                if (networkAdapter["MacAddress"] == null)
                {
                    continue;
                }

                var mac = networkAdapter["MacAddress"].ToString().Replace(':', '-');
                if (list.Contains(mac))
                {
                    continue;
                }

                list.Add(mac);
                break;
            }

            return list.ToArray();
        }

        private string DetectHardwareId()
        {
            var builder = new StringBuilder();
            // The order and set of these lookups define the identifier, so changing either changes
            // the hash for an unchanged machine.
            builder.Append(GetHardwareInfo("Win32_Processor", "ProcessorId"));
            builder.Append(GetHardwareInfo("Win32_Processor", "SerialNumber"));
            builder.Append(GetHardwareInfo("Win32_NetworkAdapterConfiguration", "MacAddress"));
            builder.Append(GetHardwareInfo("Win32_NetworkAdapterConfiguration", "ProcessorId"));
            builder.Append(GetHardwareInfo("Win32_NetworkAdapterConfiguration", "SerialNumber"));

            var info = builder.ToString();
            logger.DebugFormat("Calculated hardware id is '{0}'.", info);

            // The constant applies only when all five lookups yield nothing or only whitespace,
            // which gives every such machine the same identifier.
            var hash = string.IsNullOrWhiteSpace(info)
                           ? "HashIsUnavailable"
                           : DaltaRen.Shared.Infrastructure.Utilities.HashAlgorithms.GetMd5Hash(info).ToLower();

            logger.InfoFormat("Hardware id is '{0}'.", hash);
            return hash;
        }

        /// <summary>
        /// Returns the first non-null value of the property across the class's instances as a
        /// string, or an empty string when no instance has it or any exception occurs; a
        /// ManagementException is logged by message only, any other exception with the exception
        /// itself.
        /// </summary>
        private string GetHardwareInfo(string className, string propertyName)
        {
            logger.DebugFormat("Get hardware info '{0}' - '{1}'.", className, propertyName);

            try
            {
                var managementClass = new ManagementClass(className);

                using (var hardwareInfo = managementClass.GetInstances().OfType<ManagementObject>().GetEnumerator())
                {
                    object data = null;
                    while (hardwareInfo.MoveNext())
                    {
                        data = hardwareInfo.Current[propertyName];
                        if (data != null)
                        {
                            var value = data.ToString();
                            logger.DebugFormat("Hardware info '{0}' successfully detected.", value);

                            return value;
                        }
                    }
                }

                logger.WarnFormat("No instance found for '{0}' to detect hardware info.", propertyName, className);
                return String.Empty;
            }
            catch (ManagementException exception)
            {
                logger.WarnFormat("Exception with message: '{1}' while detecting for '{0}' to get hardware info.", className, exception.Message);
                return String.Empty;
            }
            catch (Exception exception)
            {
                // Also store stacktrace in log
                logger.Warn("Exception while getting hardware info.", exception);
                return String.Empty;
            }
        }
    }
}
