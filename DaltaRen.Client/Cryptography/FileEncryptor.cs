/*
 * Writes encrypted text to files in one of two formats. One appends each string as its own Base64
 * line; the other replaces the whole file with a single encrypted value. Each public write runs
 * under a mutex created for the path and retries on IOException, up to Tries attempts spaced
 * RetryDelaySeconds apart. If the write still fails, it logs a warning and rethrows. FileToStrings
 * and FileToString read the two formats back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using DaltaRen.Client.Cryptography.IO;
using DaltaRen.Client.Threading;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Extensions;

namespace DaltaRen.Client.Cryptography
{
    [Export(typeof(IFileEncryptor))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal partial class FileEncryptor : IFileEncryptor
    {
        private readonly IOblerioKeyEncryptor _encryptor;
        private readonly IFile _file;
        private readonly IMutexCreator _mutexCreator;
        private readonly ILogger _logger;
        /// <summary>
        /// Seconds to sleep between attempts; multiplied by 1000 for Thread.Sleep.
        /// </summary>
        internal int RetryDelaySeconds = 1;
        /// <summary>
        /// Total attempts, including the first. With 10, there are at most nine sleeps before the
        /// tenth IOException is rethrown.
        /// </summary>
        internal int Tries = 10;

        [ImportingConstructor]
        public FileEncryptor(IOblerioKeyEncryptor encryptor, IFile file, IMutexCreator mutexCreator, ILoggerFactory loggerFactory)
        {
            _encryptor = encryptor;
            _file = file;
            _mutexCreator = mutexCreator;
            _logger = loggerFactory.GetLogger(typeof(FileEncryptor));
        }

        public void EncryptDataByLine(IEnumerable<string> content, string path)
        {
            // The mutex is held across every retry and released when the using block disposes it.
            using(_mutexCreator.CreateMutex(path, true))
            {
                try
                {
                    RetryOnIOException(() => WriteEncryptedContentByLine(content, path));
                }
                catch (Exception ex)
                {
                    _logger.Warn($"{nameof(FileEncryptor)}.{nameof(EncryptDataByLine)} Exception", ex);
                    throw;
                }
            }
        }

        public void EncryptData(string line, string path)
        {
            using(_mutexCreator.CreateMutex(path, true))
            {  
                try
                {
                    RetryOnIOException(() => WriteEncryptedContent(line, path));
                }
                catch (Exception ex)
                {
                    _logger.Warn($"{nameof(FileEncryptor)}.{nameof(EncryptData)} Exception", ex);
                    throw;
                }
            }
        }

        private void WriteEncryptedContentByLine(IEnumerable<string> strings, string path)
        {
            if (_file.Exists(path))
            {
                // Clears ReadOnly and Hidden first. A read-only file cannot be opened for writing,
                // and the resulting UnauthorizedAccessException is not an IOException, so it would
                // not be retried.
                _file.RemoveAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden);
            }

            // Append keeps earlier lines. FileShare.None makes other openers fail with IOException
            // while this write runs.
            using (var fileStream = _file.Open(path, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                foreach (var current in strings)
                {
                    // Each string is encrypted on its own and written as one Base64 line ending in
                    // CRLF. Base64 contains no line breaks, so ReadAllLines in FileToStrings
                    // yields one entry per line.
                    var toDeviceFile = DrmEncodingProvider.StringToBytes(_encryptor.EncryptAndConvertToBase64String(current) + "\r\n");

                    fileStream.Write(toDeviceFile, 0, toDeviceFile.Length);
                }

                fileStream.Flush();
            }
        }

        private string FileToString(string path)
        {
            var cryptContent = _file.ReadAllBytes(path);

            return _encryptor.DecryptToString(cryptContent);
        }

        private string[] FileToStrings(string path)
        {
            var strings = _file.ReadAllLines(path);

            // Decrypts each line in place, reversing the per-line format of EncryptDataByLine.
            for(int i = 0; i < strings.Length; i++)
            {
                strings[i] = _encryptor.DecryptFromBase64String(strings[i]);
            }

            return strings;
        }

        private void WriteEncryptedContent(string content, string filePath)
        {
            // Encrypts before touching the file, so a failed encryption leaves the existing file
            // unchanged.
            var encryptedContent = _encryptor.EncryptString(content);

            if(_file.Exists(filePath))
            {
                _file.RemoveAttributes(filePath, FileAttributes.ReadOnly | FileAttributes.Hidden);
            }
            
            _file.CreateOrOverwrittenFile(filePath, encryptedContent);
        }

        /// <summary>
        /// Retries only IOException; any other exception escapes on the first attempt.
        /// </summary>
        private TResult RetryOnIOException<TResult>(Func<TResult> function)
        {
            TResult result = default(TResult);

            var retries = Tries;

            while(true)
            {
                try
                {
                    result = function.Invoke();

                    break;
                }
                catch(IOException ex)
                {
                    _logger.DebugFormat("Waiting for file access: {0}", ex.Message);

                    retries--;

                    if(retries <= 0)
                    {
                        // The bare throw keeps the last IOException and its stack trace for the
                        // caller.
                        throw;
                    }

                    _logger.DebugFormat("Waiting {0} second(s)", RetryDelaySeconds);

                    Thread.Sleep(RetryDelaySeconds * 1000);
                }
            }

            return result;
        }
    }
}
