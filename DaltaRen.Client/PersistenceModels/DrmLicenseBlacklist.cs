/*
 * Serializable snapshot of the blocked licenses, paired with the time the list was last updated.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.PersistenceModels
{
    [Serializable]
    public class DrmLicenseBlacklist
    {
        public DateTime LastUpdateDateTime { get; set; }

        public List<BlockedLicenseInfo> BlockedLicenses { get; set; }
    }
}
