/*
 * Gathers the client's shared services behind one interface of read-only accessors, so a consumer
 * gets them through a single object. The members cover the environment, logging, the DRM file
 * locker, license formatting, creation and validation, device data encryption, XML serialization,
 * and device storage and assignment checks.
 */
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Device.Synchronization;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Validation;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;
using ILicenseHelper = DaltaRen.Client.Contract.LicenseManagement.ILicenseHelper;
using DaltaRen.Shared.Infrastructure.Xml;
using DaltaRen.Client.Cryptography;


namespace DaltaRen.Client.Composition
{
    internal interface ICommonComponentProvider
    {
        IEnvironment Environment { get; }
        
        ILoggerFactory LoggerFactory { get; }
        
        IDrmFileLocker DrmFileLocker { get; }
        
        /// <summary>
        /// The using alias at the top binds this to the ILicenseFormatter in
        /// Client.Contract.LicenseManagement, and ILicenseHelper is bound the same way.
        /// </summary>
        ILicenseFormatter LicenseFormatter { get; }
        
        ILicenseHelper LicenseHelper { get; }
        
        IPersistenceLicenseCreator PersistenceLicenseCreator { get; }
        
        ILicenseModelCreator LicenseModelCreator { get; }
        
        IDeviceDataEncryptor DeviceDataEncryptor { get; }
        
        ILicenseValidator LicenseValidator { get; }
        
        IXmlSerializer XmlSerializer { get; }
        
        IDeviceStorageExistenceChecker DeviceStorageExistenceChecker { get; }
        
        IMaximumLicenseAssignmentChecker MaximumLicenseAssignmentChecker { get; }
    }
}
