using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace DaltaRen.Client.Cryptography
{
    [Export(typeof(ICryptographyAuthentication))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CryptographyAuthentication : ICryptographyAuthentication
    {
        /// <summary>
        /// This stays false until SetApplicationId is called with a known id.
        /// </summary>
        private bool _IsApplicationAuthenticated;

        private static readonly Guid[] _knownApplications =
        {
            Guid.Parse("{98760505-1068-405c-856c-27a38aaf8f29}"), Guid.Parse("{2053eef7-9d95-4970-8311-950171e9f000}")
        };

        public bool IsApplicationAuthenticated => _IsApplicationAuthenticated;

        /// <summary>
        ///     Sets the Authentication to true if is connected to a known application.
        /// </summary>
        /// <param name="val">true if authentication is verified, false otherwise</param>
        private void SetAuthentication(bool val)
        {
            _IsApplicationAuthenticated = val;
        }

        /// <summary>
        ///     Sets the applicationId.
        /// </summary>
        /// <param name="applicationId">The id of the connecting application</param>
        public void SetApplicationId(Guid applicationId)
        {
            // Every call overwrites the flag, so an unknown id after a known one resets it to
            // false.
            SetAuthentication(_knownApplications.Contains(applicationId));
        }
    }
}
