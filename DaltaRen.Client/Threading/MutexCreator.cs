/*
 * Creates OS mutexes wrapped as IMutex, opening access to all users and, if asked, waiting to own
 * the mutex before returning.
 */
using System;
using System.ComponentModel.Composition;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using DaltaRen.Client.Contract;


namespace DaltaRen.Client.Threading
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMutexCreator))]
    internal class MutexCreator : IMutexCreator
    {
        public IMutex CreateMutex(string name, bool acquire)
        {
            // A null name skips conversion and creates an unnamed mutex, reachable only through
            // the returned wrapper.
            string mutexName = name == null ? null : ConvertNameToValidMutexCharacters(name);

            // Created without initial ownership; if a mutex with this name already exists, it is
            // opened instead.
            var mutex = new Mutex(false, mutexName);

            // Grants full control to the well-known Everyone SID, so processes under other
            // accounts can open the same named mutex.
            var rule = new MutexAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                            MutexRights.FullControl,
                            AccessControlType.Allow);

            var security = new MutexSecurity();

            security.AddAccessRule(rule);
            try
            {
                mutex.SetAccessControl(security);
            }
            catch (PlatformNotSupportedException)
            {
                // Mutex access rules are not supported off Windows.
            }

            var mutexWrapper = new MutexWrapper(mutex);

            AcquireMutex(acquire, mutexWrapper);

            return mutexWrapper;
        }


        private static void AcquireMutex(bool acquire, MutexWrapper mutex)
        {
            if (!acquire)
            {
                return;
            }

            // An AbandonedMutexException still gives ownership to this thread, so it is swallowed
            // and the caller continues as owner.
            try
            {
                // Blocks with no time limit until this thread owns the mutex.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }


        private static string ConvertNameToValidMutexCharacters(string name)
        {
            // Lowercasing maps names that differ only in case to one mutex. Backslashes, which
            // Windows reads as a namespace separator in mutex names, become underscores, so
            // Foo\Bar becomes foo_bar.
            name = name.ToLowerInvariant();
            name = name.Replace('\\', '_');
            return name;
        }
    }
}
