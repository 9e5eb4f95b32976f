/*
 * Reads and writes an encrypted XML license store on disk, with one process-wide lock around every
 * load and save. Loading decrypts the file, deserializes a LicenseInfo and checks its credential.
 * A missing, undecryptable or undeserializable file is logged, recorded with the loading-errors
 * tracker and turned into an empty LicenseInfo instead of an exception. Every write rotates the
 * credential: a fresh one is stored with the data, and the old one is invalidated only after
 * encryption succeeds. Saves suppress the file watcher, whose change events otherwise surface
 * asynchronously as RepositoryFileUpdated.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
   using System;
   using System.ComponentModel.Composition;
   using System.IO.Abstractions;
   using System.Text;
   using DaltaRen.Client.AccessControl;
   using DaltaRen.Client.Bootstrapping;
   using DaltaRen.Client.Contract.LicenseManagement;
   using DaltaRen.Client.Cryptography;
   using DaltaRen.Client.IO;
   using DaltaRen.Client.IO.FileWatching;
   using DaltaRen.Client.PersistenceModels;
   using DaltaRen.Contract.Logging;
   using DaltaRen.Shared.Infrastructure.Utilities.Event;
   using DaltaRen.Shared.Infrastructure.Xml;

   [Export(typeof(ILicenseRepositoryAccessor))]
   [PartCreationPolicy(CreationPolicy.Shared)]
   internal class LicenseRepositoryAccessor : ILicenseRepositoryAccessor
   {
      /// <summary>
      /// Static, so the lock is shared by every instance of the class, not only by this exported
      /// shared part.
      /// </summary>
      private static readonly object _syncRoot = new object();

      private readonly IXmlSerializer _xmlSerializer;
      private readonly IFile _file;
      private readonly IDrmPathProvider _drmPathProvider;
      private readonly IDrmFileLoadingErrorsTracker _drmFileLoadingErrorsTracker;
      private readonly IFileEncryptor _fileEncryptor;
      private readonly IDrmFileSecurity _drmFileSecurity;
      private readonly ILogger _logger;
      private readonly IFileChangeWatcher _licenseFileWatcher;

      [ImportingConstructor]
      public LicenseRepositoryAccessor(IXmlSerializer xmlSerializer,
                                       IFile file,
                                       IDrmPathProvider drmPathProvider,
                                       IDrmFileLoadingErrorsTracker drmFileLoadingErrorsTracker,
                                       IFileEncryptor fileEncryptor,
                                       IDrmFileSecurity drmFileSecurity,
                                       IFileChangeWatcherFactory licenseFileWatcherFactory,
                                       ILoggerFactory loggerFactory)
      {
         _xmlSerializer = xmlSerializer;
         _file = file;
         _drmPathProvider = drmPathProvider;
         _drmFileLoadingErrorsTracker = drmFileLoadingErrorsTracker;
         _fileEncryptor = fileEncryptor;
         _drmFileSecurity = drmFileSecurity;
         // The watcher is bound to the path the provider returns at construction; load and save
         // read the path again on each call.
         _licenseFileWatcher = licenseFileWatcherFactory.WatchFile(drmPathProvider.LicenseRepositoryFullFileName);
         _licenseFileWatcher.FileChanged += OnLicenseFileWatcherChanged;
         _logger = loggerFactory.GetLogger(typeof(LicenseRepositoryAccessor));
      }

      public event AsyncEventHandler RepositoryFileUpdated;

      public LicenseInfo LoadFromRepository()
      {
         // Held for the whole load, including any rewrite made during credential verification, so
         // a save cannot interleave with it.
         lock (_syncRoot)
         {
            string filePath = _drmPathProvider.LicenseRepositoryFullFileName;
            if (_file.Exists(filePath))
            {
               return LoadFromRepositoryInternal(filePath);
            }

            _logger.WarnFormat("License repository file <{0}> does not exist.", filePath);
            _drmFileLoadingErrorsTracker.AddError(DrmFileType.LicenseFile, DrmFileLoadingError.LicenseFileNotExist);
            return new LicenseInfo();
         }
      }

      public void SaveToRepository(LicenseInfo license)
      {
         lock (_syncRoot)
         {
            SaveToRepositoryInternal(license);
         }
      }

      private void SaveToRepositoryInternal(LicenseInfo license)
      {
         _logger.Debug("Save license repository file with File Change Event Suppression.");
         // While the suppressor is alive, this write does not raise RepositoryFileUpdated.
         // Disposing it in the finally block re-enables events even when the write throws.
         IFileChangeEventSuppressor fileChangeSuppressor = _licenseFileWatcher.SuspendEvent();
         try
         {
            WriteLicensesToFile(license);
         }
         finally
         {
            fileChangeSuppressor?.Dispose();
            _logger.Debug("Release File Change Event Suppression.");
         }
      }

      private void OnLicenseFileWatcherChanged(object sender, EventArgs e)
      {
         // Raised with null event arguments; subscribers get no detail about the change.
         EventHelper.RaiseAsync(this, RepositoryFileUpdated, null);
      }

      private void WriteLicensesToFile(LicenseInfo license)
      {
         string filePath = _drmPathProvider.LicenseRepositoryFullFileName;
         try
         {
            // The existing file is deleted before the new content is encrypted to the same path.
            if (_file.Exists(filePath))
            {
               _file.Delete(filePath);
            }

            // Credential rotation: for example, with old credential A, a new B is generated and
            // serialized with the license. On success A is invalidated; on failure B is.
            Guid previousCredential = license.Credential;
            Guid newCredential = _drmFileSecurity.GenerateCredential();
            license.Credential = newCredential;
            string plainXmlString = _xmlSerializer.Serialize(license, Encoding.UTF8);
            try
            {
               _fileEncryptor.EncryptData(plainXmlString, filePath);
            }
            catch
            {
               // Restores the caller's object to its old credential and discards the unused new
               // one before rethrowing.
               license.Credential = previousCredential;
               _drmFileSecurity.InvalidateCredential(newCredential);
               throw;
            }

            _drmFileSecurity.InvalidateCredential(previousCredential);
         }
         catch (Exception exception)
         {
            _logger.Debug("Error while writing license repository file.", exception);
            throw new LicenseRepositoryIoException(exception);
         }
      }

      private LicenseInfo LoadFromRepositoryInternal(string licenseFilePath)
      {
         string plainData = _fileEncryptor.DecryptData(licenseFilePath);
         // A null or empty decryption result is treated as an undecryptable file.
         if (string.IsNullOrEmpty(plainData))
         {
            _logger.Debug("Cannot decrypt data in license file.");
            _drmFileLoadingErrorsTracker.AddError(DrmFileType.LicenseFile, DrmFileLoadingError.CannotDecryptLicenseFile);
            return new LicenseInfo();
         }

         LicenseInfo licenseInfo;
         try
         {
            licenseInfo = _xmlSerializer.Deserialize<LicenseInfo>(plainData);
         }
         catch (Exception)
         {
            _logger.Debug("Cannot deserialize license file.");
            _drmFileLoadingErrorsTracker.AddError(DrmFileType.LicenseFile, DrmFileLoadingError.CannotDeserializeLicenseFile);
            return new LicenseInfo();
         }

         VerifyCredentialInLicenseInfoRead(licenseInfo);

         return licenseInfo;
      }

      private void VerifyCredentialInLicenseInfoRead(LicenseInfo licenseInfo)
      {
         // A license without a credential is not verified. It is rewritten at once, which assigns
         // a fresh credential. This write runs outside the event suppressor, so the watcher can
         // report it.
         if (licenseInfo.Credential == Guid.Empty)
         {
            WriteLicensesToFile(licenseInfo);
            return;
         }

         try
         {
            _drmFileSecurity.VerifyCredential(licenseInfo.Credential);
         }
         catch (InvalidCredentialException exception)
         {
            _drmFileLoadingErrorsTracker.AddError(DrmFileType.LicenseFile, DrmFileLoadingError.InvalidCredentialInLicenseFile);
            _logger.Debug("Credential change stored in license info.", exception);
            _logger.Info("Clear all licenses from license repository.");
            // All licenses are dropped and the emptied store is rewritten with a new credential.
            // The caller receives this cleared LicenseInfo.
            licenseInfo.Licenses.Clear();
            WriteLicensesToFile(licenseInfo);
         }
      }
   }
}
