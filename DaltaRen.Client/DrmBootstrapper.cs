/*
 * Sets up the client licensing runtime. It builds a MEF composition container, registers
 * file-system abstractions and the host's integration objects, and picks a decryption backend by
 * process bitness: a separate legacy proxy for 64-bit, or a native library loaded in-process for
 * 32-bit. InitializeAsync runs its steps in a fixed order because later steps pull exports from
 * the static Container that ConfigureContainer fills. It then takes a named mutex on the
 * repository folder, resolves the service facades, and starts license synchronization and the
 * expired-license timer. Shutdown releases the mutex, the backend and the timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Abstractions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Bootstrapping.Integration;
using DaltaRen.Client.Composition;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.IO;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.Monitoring;
using DaltaRen.Client.Threading;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.LicenseDecrypt;
using DaltaRen.Shared.LicenseDecrypt.Core;
using DaltaRen.Shared.LicenseDecrypt.LegacyIntegration;

namespace DaltaRen.Client
{
    /// <summary>
    /// Container and _logger are static, so initializing a second bootstrapper replaces both for
    /// every instance in the process.
    /// </summary>
    public class DrmBootstrapper
    {
        /// <summary>
        /// Backing field for the explicit event below. The accessors update it without locks.
        /// </summary>
        private EventHandler _initialLicenseInformationSynchronized;
        private RuntimeLicensingServices _runtimeLicenseServices;
        private EngineeringLicensingServices _engineeringLicenseServices;
        private LicenseManagementServices _licenseManagementServices;
        /// <summary>
        /// Assigned in ConfigureContainer and read by every private static helper, so those helpers
        /// throw NullReferenceException if they run before it is set.
        /// </summary>
        internal static ICompositionContainer Container;
        /// <summary>
        /// Joined with the integration's DrmRuntimeFolder in TryLoadDrmCoreLibrary; used only on
        /// the 32-bit path.
        /// </summary>
        private const string DrmCoreDecryptionLibraryFileName = "OBLERIO.DRM.CORE.LICENSEDECRYPT.dll";
        private static ILogger _logger;
        /// <summary>
        /// Module handle returned by LoadLibrary. IntPtr.Zero means nothing is loaded, and
        /// ReleaseDrmCoreLibrary checks for that before calling FreeLibrary.
        /// </summary>
        private IntPtr _loadedDrmDecryptionLibraryPointer;

        public event EventHandler InitialLicenseInformationSynchronized
        {
            add
            {
                // Compare-and-swap loop: read the current delegate, build the combined list, and
                // store it only if the field still holds what was read; otherwise retry with the
                // newer value so concurrent subscriptions are not lost.
                var current = _initialLicenseInformationSynchronized;
                EventHandler original;
                do
                {
                    original = current;
                    var combined = (EventHandler)Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref _initialLicenseInformationSynchronized, combined, original);
                }
                while (current != original);
            }
            remove
            {
                // Same loop for removal. Delegate.Remove yields null once the last handler is
                // gone, which leaves the event with no subscribers.
                var current = _initialLicenseInformationSynchronized;
                EventHandler original;
                do
                {
                    original = current;
                    var reduced = (EventHandler)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref _initialLicenseInformationSynchronized, reduced, original);
                }
                while (current != original);
            }
        }

        public RuntimeLicensingServices RuntimeLicensingServices { get => _runtimeLicenseServices; private set => _runtimeLicenseServices = value; }

        public EngineeringLicensingServices EngineeringLicensingServices { get => _engineeringLicenseServices; private set => _engineeringLicenseServices = value; }

        public LicenseManagementServices LicenseManagementServices { get => _licenseManagementServices; private set => _licenseManagementServices = value; }

        /// <summary>
        /// Each step depends on exports or static state set by the ones before it. Startup failures
        /// surface as InitializationException, while file loading problems come back in the
        /// returned error collection instead of being thrown.
        /// </summary>
        public async Task<DrmInitializationErrors> InitializeAsync(IDrmIntegration drmIntegration)
        {
            try
            {
                // The wrapper replaces the parameter before the container is configured, so every
                // later step and every composed part sees the wrapper. An InitializationException
                // from its constructor goes straight to the caller.
                drmIntegration = new DrmIntegrationWrapper(drmIntegration);
            }
            catch (InitializationException ie)
            {
                throw ie;
            }

            ConfigureContainer(drmIntegration);

            // Relies on _logger, which InitializeLoggers assigns during ConfigureContainer.
            InitializeDrmCoreLibrary(drmIntegration);

            InitializeCryptographyAuthentication(drmIntegration);

            // Waits up to two seconds for the repository mutex. If another holder keeps it,
            // initialization still continues; the mutex is simply disposed without being owned.
            await InitializeRepository().ConfigureAwait(false);

            await InitializeInitializableObjectsAsync().ConfigureAwait(false);

            InitializeLicenseStatusExtension();

            InitializeDrmServices();

            // Synchronization starts but is not awaited here.
            // InitialLicenseInformationSynchronized fires later, when the first run completes.
            SynchronizeLicenseInformation();

            await InitializeTimerTriggersAsync().ConfigureAwait(false);

            return CollectDrmInitializationErrors();
        }

        /// <summary>
        /// Release does nothing when the mutex was never acquired. The other two steps resolve
        /// exports from Container.
        /// </summary>
        public void Shutdown()
        {
            DrmRepositoryMutex.Release();

            ReleaseDrmCoreLibrary();

            ReleaseTimerTriggers();
        }

        private static void InitializeLegacyProxy(IDrmIntegration drmIntegration)
        {
            try
            {
                var legacyProxyCommunication = Container.GetExportedValue<ILegacyProxyCommunication>();
                // The proxy executable is looked up next to this assembly. If no directory name is
                // available, the empty string makes Path.Combine return just the executable name.
                var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var currentDirectory = assemblyLocation != null ? assemblyLocation : string.Empty;
                legacyProxyCommunication.StartLegacyProxy(Path.Combine(currentDirectory, legacyProxyCommunication.LegacyProxyExecutableName), drmIntegration.Environment.DrmRuntimeFolder);
            }
            catch (LegacyProxyConnectionException lpce)
            {
                // Wrapped so that callers of InitializeAsync see a single exception type for
                // startup failures.
                throw new InitializationException("Failure while connecting to legacy proxy.", lpce);
            }
        }

        private static void InitializeCryptographyAuthentication(IDrmIntegration drmIntegration)
        {
            var cryptographyAuthentication = Container.GetExportedValue<ICryptographyAuthentication>();
            cryptographyAuthentication.SetApplicationId(drmIntegration.Environment.ApplicationId);
        }

        private static void InitializeLicenseStatusExtension()
        {
            // Static assignment, so the description manager applies process-wide to every user of
            // LicenseStatusExtension.
            LicenseStatusExtension.LicenseStatusDescriptionManager = Container.GetExportedValue<ILicenseStatusDescriptionManager>();
        }

        private static Task InitializeInitializableObjectsAsync()
        {
            var initializableInitializer = Container.GetExportedValue<IInitializableInitializer>();

            return initializableInitializer.InitializeAsync();
        }

        private static DrmInitializationErrors CollectDrmInitializationErrors()
        {
            var errorTracker = Container.GetExportedValue<IDrmFileLoadingErrorsTracker>();

            // The tracker is the singleton registered in ConfigureContainer, so errors recorded by
            // any earlier step end up in this collection.
            return new DrmInitializationErrors(errorTracker.Errors);
        }

        private static Task InitializeRepository()
        {
            var pathProvider = Container.GetExportedValue<IDrmPathProvider>();
            pathProvider.InitializeRepositoryFolder();
            var mutexCreator = Container.GetExportedValue<IMutexCreator>();
            DrmRepositoryMutex.MutexCreator = mutexCreator;
            var drmRepository = pathProvider.RepositoryDirectory;
            // The mutex name is the repository directory path, so processes that share a
            // repository contend for the same mutex.
            return DrmRepositoryMutex.InitializeAndAcquire(drmRepository);
        }

        private static void AddAssembliesToCatalog(AggregateCatalog catalog)
        {
            // Only these three assemblies are scanned for exports: this one and those defining
            // ILicenseFormatter and ILicenseDecryption. Anything else must be composed explicitly,
            // as the following methods do.
            catalog.AddAssemblyCatalog<DrmBootstrapper>();
            catalog.AddAssemblyCatalog<ILicenseFormatter>();
            catalog.AddAssemblyCatalog<ILicenseDecryption>();
        }

        private static void RegisterIoAbstracts()
        {
            // One FileSystem instance backs every abstraction, so all the registered parts share
            // the same underlying object.
            var fileSystem = new FileSystem();
            Container.ComposeExportedValue<IFileSystem>(fileSystem);
            Container.ComposeExportedValue<IPath>(fileSystem.Path);
            Container.ComposeExportedValue<IDirectory>(fileSystem.Directory);
            Container.ComposeExportedValue<IDirectoryInfoFactory>(fileSystem.DirectoryInfo);
            Container.ComposeExportedValue<IFile>(fileSystem.File);
            Container.ComposeExportedValue<IFileInfoFactory>(fileSystem.FileInfo);
            Container.ComposeExportedValue<IFileSystemWatcherFactory>(fileSystem.FileSystemWatcher);
        }

        private static void InitializeLoggers(IDrmIntegration drmIntegration)
        {
            ILoggerFactory integrationLoggerFactory;
            ILogger integrationLogger;
            // A host without a logger factory gets empty implementations, so later logging calls
            // never have to check for null.
            if (drmIntegration.LoggerFactory == null)
            {
                integrationLoggerFactory = new EmptyLoggerFactory();
                integrationLogger = new EmptyLogger();
            }
            else
            {
                integrationLoggerFactory = drmIntegration.LoggerFactory;
                integrationLogger = drmIntegration.LoggerFactory.GetLogger("OBLERIO.DRM.INTEGRATION");
            }

            Container.ComposeExportedValue<ILoggerFactory>(integrationLoggerFactory);
            Container.ComposeExportedValue<ILogger>(integrationLogger);
            // Sets the static logger that InitializeDrmCoreLibrary and the load helpers write to.
            _logger = integrationLoggerFactory.GetLogger(typeof(DrmBootstrapper));
        }

        private static void InjectIntegrationDependencies(IDrmIntegration drmIntegration)
        {
            Container.ComposeExportedValue(drmIntegration);
            Container.ComposeExportedValue(drmIntegration.Environment);
            Container.ComposeExportedValue(drmIntegration.DeviceCommunicationFactory);
            Container.ComposeExportedValue(drmIntegration.LicenseAssignmentConflictResolver);
            Container.ComposeExportedValue(drmIntegration.ProductLicenseRequirement);
            // The WCF client configuration is published both through the static provider and
            // through the container, so it is available to consumers of either.
            LicenseServiceConfigurationProvider.WcfClientConfiguration = drmIntegration.DrmServiceClientConfiguration;
            Container.ComposeExportedValue<IWcfClientConfiguration>(drmIntegration.DrmServiceClientConfiguration);
            InitializeLoggers(drmIntegration);
        }

        private static void InjectCoreDecryptionWorkflow()
        {
            ICoreDecryptionWorkflow coreDecryptionWorkflow;
            // 64-bit processes decrypt through the legacy proxy, while 32-bit processes use
            // P/Invoke into the in-process library. InitializeDrmCoreLibrary and
            // ReleaseDrmCoreLibrary make the same split and must stay aligned with it.
            if (Environment.Is64BitProcess)
            {
                var legacyProxyDecryptionWorkflow = Container.GetExportedValue<ILegacyProxyDecryptionWorkflow>();
                coreDecryptionWorkflow = legacyProxyDecryptionWorkflow;
            }
            else
            {
                var pInvokeDecryptionWorkflow = Container.GetExportedValue<IPInvokeDecryptionWorkflow>();
                coreDecryptionWorkflow = pInvokeDecryptionWorkflow;
            }

            // Registered under the common workflow interface so consumers get whichever backend
            // matches the bitness without branching themselves.
            Container.ComposeExportedValue(coreDecryptionWorkflow);
        }

        private static Task InitializeTimerTriggersAsync()
        {
            var expiredLicenseCheckTrigger = Container.GetExportedValue<IExpiredLicenseCheckTrigger>();

            return expiredLicenseCheckTrigger.StartAsync();
        }

        private static void ReleaseTimerTriggers()
        {
            var expiredLicenseCheckTrigger = Container.GetExportedValue<IExpiredLicenseCheckTrigger>();
            expiredLicenseCheckTrigger.Stop();
        }

        private void ReleaseDrmCoreLibrary()
        {
            // A 64-bit process never loads the native library, so stopping the proxy is the whole
            // release.
            if (Environment.Is64BitProcess)
            {
                var legacyProxyCommunication = Container.GetExportedValue<ILegacyProxyCommunication>();
                legacyProxyCommunication.StopLegacyProxy();
                return;
            }

            if (_loadedDrmDecryptionLibraryPointer != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_loadedDrmDecryptionLibraryPointer);
            }
        }

        private void InitializeDrmCoreLibrary(IDrmIntegration drmIntegration)
        {
            bool is64BitProcess = Environment.Is64BitProcess;
            _logger.InfoFormat("Integration DLL is running in {0} process-mode. Initializing proper core decryption library.", is64BitProcess ? "64-bit" : "32-bit");
            if (is64BitProcess)
            {
                InitializeLegacyProxy(drmIntegration);
                return;
            }
            LoadDrmCoreLibrary(drmIntegration);
        }

        private void LoadDrmCoreLibrary(IDrmIntegration drmIntegration)
        {
            // Reset first, so that a missing folder or file leaves the handle at zero and
            // ReleaseDrmCoreLibrary skips FreeLibrary.
            _loadedDrmDecryptionLibraryPointer = IntPtr.Zero;
            var drmRuntimeFolder = drmIntegration.Environment.DrmRuntimeFolder;

            // A null or empty folder means no library is loaded and no error is raised.
            if (string.IsNullOrEmpty(drmRuntimeFolder))
            {
                return;
            }

            TryLoadDrmCoreLibrary(drmRuntimeFolder);
        }

        private void TryLoadDrmCoreLibrary(string drmRuntimeFolder)
        {
            var drmDecryptionLibraryFilePath = Path.Combine(drmRuntimeFolder, DrmCoreDecryptionLibraryFileName);
            _logger.InfoFormat("Trying to load DRM core decryption library: {0}", drmDecryptionLibraryFilePath);

            // A missing file is only logged at Info level. The only case that throws is
            // LoadLibrary failing on a file that exists.
            if (!File.Exists(drmDecryptionLibraryFilePath))
            {
                _logger.Info("Given DRM core decryption library file path does not exist.");
                return;
            }

            _loadedDrmDecryptionLibraryPointer = NativeMethods.LoadLibrary(drmDecryptionLibraryFilePath);
			ThrowExceptionIfLoadLibraryFailed();
		}

        private void ThrowExceptionIfLoadLibraryFailed()
        {
            if (_loadedDrmDecryptionLibraryPointer != IntPtr.Zero)
            {
                return;
            }

            // Valid because LoadLibrary is declared with SetLastError = true and no other native
            // call runs in between. The code is shown in hex; for example, error 126 appears as
            // 0x7E.
            var exceptionErrorCode = Marshal.GetLastWin32Error();
            var exceptionMessage = $"LoadLibrary could not found the specified library (Code: 0x{exceptionErrorCode:X}). Common reasons for this exception: Not all dependent library files are placed in the library directory. You can check the exact error code in detail at the Microsoft documentation (https://docs.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-).";
            _logger.Fatal(exceptionMessage);
            throw new InitializationException(exceptionMessage);
        }

        private void SynchronizeLicenseInformation()
        {
            var drmServiceSynchronizer = LicenseManagementServices.DrmServiceSynchronizer;
            // Subscribes before starting synchronization, so a completion raised during the call
            // is not missed.
            drmServiceSynchronizer.LicenseInformationSynchronized += HandleLicenseInformationSynchronized;
            LicenseManagementServices.DrmServiceSynchronizer.SynchronizeLicenseInformationAsync().ConfigureAwait(false);
        }

        private void HandleLicenseInformationSynchronized(object sender, EventArgs e)
        {
            // Unsubscribing means only the first completed synchronization raises
            // InitialLicenseInformationSynchronized; later runs do not.
            LicenseManagementServices.DrmServiceSynchronizer.LicenseInformationSynchronized -= HandleLicenseInformationSynchronized;
            EventHelper.RaiseEvent(this, _initialLicenseInformationSynchronized, e);
        }

        private void ConfigureContainer(IDrmIntegration drmIntegration)
        {
            var aggregateCatalog = new AggregateCatalog();
            AddAssembliesToCatalog(aggregateCatalog);
            // Each call creates a new container and overwrites the static one, along with any
            // values composed into it earlier.
            Container = new MefContainer(aggregateCatalog);
            RegisterIoAbstracts();
            InjectIntegrationDependencies(drmIntegration);
            InjectCoreDecryptionWorkflow();
            // The singleton tracker instance goes into the container, so parts and
            // CollectDrmInitializationErrors read the same error list.
            Container.ComposeExportedValue<IDrmFileLoadingErrorsTracker>(DrmFileLoadingErrorsTracker.Instance);
        }

        private void InitializeDrmServices()
        {
            RuntimeLicensingServices = Container.GetExportedValue<RuntimeLicensingServices>();
            EngineeringLicensingServices = Container.GetExportedValue<EngineeringLicensingServices>();
            LicenseManagementServices = Container.GetExportedValue<LicenseManagementServices>();
        }

        /// <summary>
        /// Process-wide state for the named repository mutex. The AsyncLock serializes acquire and
        /// release, so _isAcquired and _mutex change together.
        /// </summary>
        private static class DrmRepositoryMutex
        {
            internal static IMutexCreator MutexCreator;
            private static IMutex _mutex;
            private static bool _isAcquired;
            private static readonly AsyncLock SyncLock = new AsyncLock();

            public static async Task InitializeAndAcquire(string mutexName)
            {
                using (await SyncLock.LockAsync().ConfigureAwait(false))
                {
                    // Once the mutex is held, repeated calls return immediately without waiting
                    // again.
                    if (_isAcquired)
                    {
                        return;
                    }

                    CreateMutex(mutexName);
                    // WaitOne runs on the thread pool, so the async caller is not blocked for the
                    // up to 2000 ms the wait can take.
                    await Task.Run(() => TryAcquire()).ConfigureAwait(false);
                    DisposeIfNotAcquired();
                }
            }

            /// <summary>
            /// Takes the lock synchronously so that Shutdown can call it without awaiting.
            /// </summary>
            public static void Release()
            {
                using (SyncLock.Lock())
                {
                    if (!_isAcquired)
                    {
                        return;
                    }

                    _isAcquired = false;
                    _mutex.Dispose();
                    _mutex = null;
                }
            }

            private static void DisposeIfNotAcquired()
            {
                if (_isAcquired)
                {
                    return;
                }

                _mutex.Dispose();
                _mutex = null;
            }

            private static void TryAcquire()
            {
                try
                {
                    // Returns false when another owner still holds the mutex after 2000 ms.
                    _isAcquired = _mutex.WaitOne(2000, false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner ended without releasing it.
                    // Ownership passes to this wait, so it counts as acquired.
                    _isAcquired = true;
                }
            }

            private static void CreateMutex(string mutexName)
            {
                // Disposes any mutex still referenced before a new one is created under the given
                // name.
                _mutex?.Dispose();
                // Not initially owned: ownership is gained only through the WaitOne in TryAcquire.
                _mutex = MutexCreator.CreateMutex(mutexName, false);
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// SetLastError lets Marshal.GetLastWin32Error report why a load failed.
            /// </summary>
            [DllImport(@"kernel32.dll", SetLastError = true)]
            public static extern IntPtr LoadLibrary(string lpFileName);

            [DllImport(@"kernel32.dll", SetLastError = true)]
            public static extern bool FreeLibrary(IntPtr hLibModule);
        }
    }

    /// <summary>
    /// Result of InitializeAsync. It exposes the tracker's collection exactly as it was passed in.
    /// </summary>
    public sealed class DrmInitializationErrors
    {
        private readonly IReadOnlyCollection<DrmFileLoadingError> _drmFileLoadingErrors;

        /// <summary>
        /// Internal, so only code in this assembly can create instances.
        /// </summary>
        internal DrmInitializationErrors(IReadOnlyCollection<DrmFileLoadingError> drmFileLoadingErrors)
        {
            _drmFileLoadingErrors = drmFileLoadingErrors;
        }

        public IReadOnlyCollection<DrmFileLoadingError> DrmFileLoadingErrors => _drmFileLoadingErrors;
    }
}
