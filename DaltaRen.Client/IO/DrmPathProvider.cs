/*
 * Resolves and holds the full paths of the files the DRM client uses: a repository directory for
 * the license, evaluation, status, article and blacklist files, plus a public key and a core
 * decryption library in the DRM runtime folder. The constructor only stores the injected
 * environment, path, file and logger services. Every path property stays null until
 * InitializeRepositoryFolder runs. That method first picks and creates the repository directory,
 * then combines each file name with it, and finally probes for the decryption library. The part is
 * exported as shared, so every importer in the container reads the same instance's properties.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Abstractions;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.IO
{
	[Export(typeof(IDrmPathProvider))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class DrmPathProvider : IDrmPathProvider
	{
		/// <summary>
		/// InitializeCoreDecryptionLibrary looks for this file name inside
		/// environment.DrmRuntimeFolder.
		/// </summary>
		public const string DrmCoreDecryptionLibraryName = "OBLERIO.DRM.CORE.LICENSEDECRYPT.dll";
		private static readonly string CommonAppDataFolder = Environment
			.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		/// <summary>
		/// Fallback base for the repository when no folder is configured; it is computed once per
		/// process during static initialisation.
		/// </summary>
		private static readonly string DrmCommonAppDataFolder = Path.Combine(CommonAppDataFolder, "OBLERIO", "DRM");
		/// <summary>
		/// Set by GetOrCreateRepositoryDirectory; all repository file paths below are built from
		/// it.
		/// </summary>
		public string RepositoryDirectory { get; private set; }
		public string LicenseRepositoryFullFileName { get; private set; }
		public string PublicKeyFullFileName { get; private set; }
		public string CoreDecryptionLibraryFullFileName { get; private set; }
		public string LicenseStatusChangeTrackFullFileName { get; private set; }
		public string ProductEvaluationRepositoryFullFileName { get; private set; }
		public string AddonEvaluationRepositoryFullFileName { get; private set; }
		public string LicenseStatusDescriptionFullFileName { get; private set; }
		public string LicenseArticleRepositoryFullFileName { get; private set; }
		public string LicenseBlacklistFullFileName { get; private set; }

		[ImportingConstructor]
		public DrmPathProvider(IEnvironment environment, IPath path, IFile file, ILoggerFactory loggerFactory)
		{
			this.environment = environment;
			this.path = path;
			this.file = file;
			logger = loggerFactory.GetLogger(typeof(DrmPathProvider));
		}

		public void InitializeRepositoryFolder()
		{
			// Must run first: the combinations below read RepositoryDirectory, which is null
			// before this call. A failure here throws InitializationException and leaves every
			// file path unset.
			GetOrCreateRepositoryDirectory();

			LicenseRepositoryFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.LicenseRepositoryFileName);
			ProductEvaluationRepositoryFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.ProductEvaluationRepositoryFileName);
			AddonEvaluationRepositoryFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.AddonEvaluationRepositoryFileName);
			// The public key is the one file taken from the runtime folder rather than the
			// repository directory.
			PublicKeyFullFileName = path.Combine(environment.DrmRuntimeFolder, OblerioConstants.PublicKeyFileName);
			LicenseStatusChangeTrackFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.LicenseStatusChangedTrackFileName);
			LicenseStatusDescriptionFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.LicenseStatusDescriptionFileName);
			LicenseArticleRepositoryFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.LicenseArticleRepositoryFileName);
			LicenseBlacklistFullFileName = path.Combine(RepositoryDirectory, OblerioConstants.LicenseBlacklistFileName);

			// Runs last; it leaves CoreDecryptionLibraryFullFileName as an empty string, not null,
			// when the library isn't found.
			InitializeCoreDecryptionLibrary();
		}

		/// <summary>
		/// Uses System.IO directly. Directory.CreateDirectory also creates missing parent folders,
		/// so a nested default path needs no extra steps.
		/// </summary>
		private static void CreateDirectoryIfMissing(string directoryName)
		{
			if (Directory.Exists(directoryName))
				return;

			Directory.CreateDirectory(directoryName);
		}

		private void GetOrCreateRepositoryDirectory()
		{
			try
			{
				// A null, empty or whitespace-only configured folder falls back to
				// DrmCommonAppDataFolder plus the client folder name. Any other value is used
				// verbatim.
				var detectedRepositoryPath =string.IsNullOrWhiteSpace(environment.LicenseRepositoryDataFolder)
					? Path.Combine(DrmCommonAppDataFolder, OblerioConstants.ClientFolderName)
					: environment.LicenseRepositoryDataFolder;

				// Assigned before creation so the exception message below can still name the path
				// when creating it fails.
				RepositoryDirectory = detectedRepositoryPath;

				CreateDirectoryIfMissing(RepositoryDirectory);

				logger.InfoFormat("DRM.Client:  No configured repository directory.  Will attempt to locate, which may fail due to not running as admin or some other permissions issue.", RepositoryDirectory);
			}
			catch (Exception innerException)
			{
				// Any failure while creating the directory, such as missing permissions, is
				// rethrown with the original exception kept as the inner exception.
				throw new InitializationException($"Found but could not initialize DRM repository path {RepositoryDirectory}", innerException);
			}
		}

		private void InitializeCoreDecryptionLibrary()
		{
			// Reset first so that a repeated call does not keep an earlier path once the runtime
			// folder or the library is gone.
			CoreDecryptionLibraryFullFileName = string.Empty;
			var currentRuntimeFolder = environment.DrmRuntimeFolder;
			// With no runtime folder there is nothing to probe; callers get the empty string as
			// the "not found" value.
			if (string.IsNullOrEmpty(currentRuntimeFolder))
				return;

			var decryptionLibraryPath = Path.Combine(currentRuntimeFolder, DrmCoreDecryptionLibraryName);
			// Existence is checked through the injected IFile, while the path itself is built with
			// System.IO.Path.
			if (!file.Exists(decryptionLibraryPath))
				return;

			CoreDecryptionLibraryFullFileName = decryptionLibraryPath;
		}

		private readonly IEnvironment environment;
		private readonly IPath path;
		private readonly IFile file;
		private readonly ILogger logger;
	}
}
