using System;
using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Licensing state exactly as reported by one device, before it is matched with the license
    /// repository.
    /// </summary>
    public interface IRawDeviceLicensingInfo
    {
        Guid DeviceId { get; }

        IReadOnlyCollection<IEncryptedLicenseFileData> DeviceSideLicenses { get; }

        IReadOnlyCollection<IRawStorageInfo> SupportedStorageCollection { get; }

        IReadOnlyCollection<string> ShortenedLicenseKeys { get; }

        string MacAddress { get; }

        bool IsInEvaluationMode { get; }

        /// <summary>
        /// TimeSpan can be zero or negative, so do not treat it as a positive remaining duration
        /// without checking.
        /// </summary>
        TimeSpan RemainingEvaluationTime { get; }
    }
}
