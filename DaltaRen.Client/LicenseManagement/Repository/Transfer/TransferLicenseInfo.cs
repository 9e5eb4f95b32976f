/*
 * Holds the list of License records carried in a license transfer.
 */
using System;
using System.Collections.Generic;

using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement.Repository.Transfer;

[Serializable]
public class TransferLicenseInfo
{
    public List<License> Licenses { get; set; }
}
