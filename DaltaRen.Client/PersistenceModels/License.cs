/*
 * Serializable record of one license, tying its key and customer to a machine by hardware ID, MAC
 * address and device GUID, along with block, reset, status, misuse and expiry data.
 */
using System;

namespace DaltaRen.Client.PersistenceModels
{
    [Serializable]
    public class License
    {
        public string LicenseKey { get; set; }

        public string CustomerName { get; set; }

        public bool IsBlocked { get; set; }

        public bool CanReset { get; set; }

        public string HardwareId { get; set; }

        public byte Status { get; set; }

        public string MacAddress { get; set; }

        public Guid DeviceId { get; set; }

        public int[] MisuseTypeIds { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
