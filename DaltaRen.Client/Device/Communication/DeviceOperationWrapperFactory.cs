/*
 * Builds per-device operation wrappers for callers that obtain IDeviceOperationWrapperFactory
 * through MEF composition. The container supplies five services once through the importing
 * constructor. Each call passes those services and the device id to a new wrapper, then awaits the
 * wrapper's communication setup before returning it. If that setup throws, the exception reaches
 * the caller and no wrapper is returned.
 */
namespace DaltaRen.Client.Device.Communication
{
    using System;
    using System.ComponentModel.Composition;
    using System.Threading.Tasks;

    using DaltaRen.Client.Contract.Integration.Device;
    using DaltaRen.Client.Contract.LicenseManagement;

    using Client.Cryptography;
    using Shared.Infrastructure.License;

    using Synchronization;

    /// <summary>
    /// With the Shared policy the container creates one factory and reuses it for every importer,
    /// so these services are shared by every wrapper it builds.
    /// </summary>
    [Export(typeof(IDeviceOperationWrapperFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal  class DeviceOperationWrapperFactory : IDeviceOperationWrapperFactory
    {
        private readonly IDeviceCommunicationFactory _deviceCommunicationFactory;
        private readonly ILicenseRepository _licenseRepository;
        private readonly IDeviceDataEncryptor _deviceDataEncryptor;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly ILicenseStatusUpdater _licenseStatusUpdater;

        /// <summary>
        /// MEF uses this constructor and fills each parameter as an import; no argument is checked
        /// for null.
        /// </summary>
        [ImportingConstructor]
        public DeviceOperationWrapperFactory(IDeviceCommunicationFactory deviceCommunicationFactory,
                                      ILicenseRepository licenseRepository,
                                      IDeviceDataEncryptor deviceDataEncryptor,
                                      ILicenseFormatter licenseFormatter,
                                      ILicenseStatusUpdater licenseStatusUpdater)
        {
            _deviceCommunicationFactory = deviceCommunicationFactory            ;
            _licenseRepository          = licenseRepository                     ;
            _deviceDataEncryptor        = deviceDataEncryptor                   ;
            _licenseFormatter           = licenseFormatter                      ;
            _licenseStatusUpdater       = licenseStatusUpdater                  ;
        }

        public async Task<IDeviceOperationWrapper> CreateDeviceOperationWrapperAsync(Guid deviceId)
        {
            // Arguments are passed by position, so their order must follow the wrapper
            // constructor, which takes the formatter before the encryptor.
            var wrapper = new DeviceOperationWrapper(deviceId, _deviceCommunicationFactory, _licenseRepository, _licenseFormatter, _deviceDataEncryptor, _licenseStatusUpdater);
            // ConfigureAwait(false) lets the rest of the method run without returning to the
            // caller's synchronization context.
            await wrapper.InitializeCommunicationObjectAsync().ConfigureAwait(false);
            return wrapper;
        }

    }
}
