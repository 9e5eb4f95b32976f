/*
 * Serializable container for a credential and its licenses, written to XML under the type name
 * WacLicenseInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DaltaRen.Client.PersistenceModels
{
    [Serializable]
    [XmlType("WacLicenseInfo")]
    public class LicenseInfo
    {
        public LicenseInfo()
        {
            Licenses = new List<License>();
        }

        public Guid Credential { get; set; }

        public List<License> Licenses { get; private set; }

        /// <summary>
        /// Serializers that skip constructors can leave Licenses null, so this callback restores an
        /// empty list and callers never see null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (Licenses == null)
            {
                Licenses = new List<License>();
            }
        }
    }
}
