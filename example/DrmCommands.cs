using System;
using System.Linq;
using DaltaRen.Client;

namespace Example
{
    /// <summary>
    /// The DRM client commands: each starts the client with the host made from the settings, runs one job and stops it.
    /// </summary>
    public static class DrmCommands
    {
        public static bool Run(string command, Settings settings)
        {
            switch (command)
            {
                case "drm-start": Start(settings, client => Console.WriteLine("services: {0}, {1}, {2}", client.LicenseManagementServices, client.EngineeringLicensingServices, client.RuntimeLicensingServices)); return true;
            }
            return false;
        }

        private static void Start(Settings settings, Action<DrmBootstrapper> job)
        {
            var client = new DrmBootstrapper();
            var errors = client.InitializeAsync(new DrmHost(settings)).GetAwaiter().GetResult();
            try
            {
                Console.WriteLine("initialization errors: " + string.Join(", ", errors.DrmFileLoadingErrors));
                job(client);
            }
            finally
            {
                client.Shutdown();
            }
        }
    }
}
