namespace DaltaRen.Client.Composition
{
    using global::System.ComponentModel.Composition;

    using DaltaRen.Client.Cryptography;
    using DaltaRen.Client.Device.Synchronization;
    using DaltaRen.Client.FileLock;
    using DaltaRen.Client.LicenseManagement;
    using DaltaRen.Client.LicenseManagement.Validation;
    using DaltaRen.Client.Contract.Integration;
    using DaltaRen.Contract.Logging;
    using DaltaRen.Shared.Infrastructure.License;
    using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;
    using ILicenseHelper = DaltaRen.Client.Contract.LicenseManagement.ILicenseHelper;
    using DaltaRen.Shared.Infrastructure.Xml;

    /// <summary>
    /// Initializes a new factory for the common component provider, i.e. FileService.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(
        typeof(ICommonComponentProvider))]
    internal class CommonComponentProvider : ICommonComponentProvider
    {
        private readonly IEnvironment drmEnvironment;

        private readonly ILoggerFactory loggerFactory;

        private readonly IDrmFileLocker drmFileLocker;

        private readonly ILicenseFormatter licenseFormatter;

        private readonly ILicenseHelper licenseHelper;

        private readonly IPersistenceLicenseCreator persistenceLicenseCreator;

        private readonly ILicenseModelCreator licenseModelCreator;

        private readonly IDeviceDataEncryptor deviceDataEncryptor;

        private readonly ILicenseValidator licenseValidator;

        private readonly IXmlSerializer xmlSerializer;

        private readonly IDeviceStorageExistenceChecker deviceStorageExistenceChecker;

        private readonly IMaximumLicenseAssignmentChecker maximumLicenseAssignmentChecker;

        [ImportingConstructor]
        public CommonComponentProvider(
            IEnvironment drmEnvironment,
            ILoggerFactory loggerFactory,
            IDrmFileLocker drmFileLocker,
            ILicenseFormatter licenseFormatter,
            ILicenseHelper licenseHelper,
            IPersistenceLicenseCreator persistenceLicenseCreator,
            ILicenseModelCreator licenseModelCreator,
            IDeviceDataEncryptor deviceDataEncryptor,
            ILicenseValidator licenseValidator,
            IXmlSerializer xmlSerializer,
            IDeviceStorageExistenceChecker deviceStorageExistenceChecker,
            IMaximumLicenseAssignmentChecker maximumLicenseAssignmentChecker)
        {
            this.drmEnvironment = drmEnvironment;
            this.loggerFactory = loggerFactory;
            this.drmFileLocker = drmFileLocker;
            this.licenseFormatter = licenseFormatter;
            this.licenseHelper = licenseHelper;
            this.persistenceLicenseCreator = persistenceLicenseCreator;
            this.licenseModelCreator = licenseModelCreator;
            this.deviceDataEncryptor = deviceDataEncryptor;
            this.licenseValidator = licenseValidator;
            this.xmlSerializer = xmlSerializer;
            this.deviceStorageExistenceChecker = deviceStorageExistenceChecker;
            this.maximumLicenseAssignmentChecker = maximumLicenseAssignmentChecker;
        }

        /// <inheritdoc/>
        public IEnvironment Environment => this.drmEnvironment;

        /// <inheritdoc/>
        public ILoggerFactory LoggerFactory => this.loggerFactory;

        public IDrmFileLocker DrmFileLocker => this.drmFileLocker;

        public ILicenseFormatter LicenseFormatter => this.licenseFormatter;

        public ILicenseHelper LicenseHelper => this.licenseHelper;

        public IPersistenceLicenseCreator PersistenceLicenseCreator => this.persistenceLicenseCreator;

        public ILicenseModelCreator LicenseModelCreator => this.licenseModelCreator;

        public IDeviceDataEncryptor DeviceDataEncryptor => this.deviceDataEncryptor;

        public ILicenseValidator LicenseValidator => this.licenseValidator;

        public IXmlSerializer XmlSerializer => this.xmlSerializer;

        public IDeviceStorageExistenceChecker DeviceStorageExistenceChecker => this.deviceStorageExistenceChecker;

        public IMaximumLicenseAssignmentChecker MaximumLicenseAssignmentChecker => this.maximumLicenseAssignmentChecker;
    }
}
