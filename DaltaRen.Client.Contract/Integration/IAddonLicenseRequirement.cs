using System;

namespace DaltaRen.Client.Contract.Integration
{
    /// <summary>
    /// Contains information about a required license for an addon product
    /// </summary>
    public interface IAddonLicenseRequirement
    {
        /// <summary>
        /// Gets the AddOn Key (Id)
        /// </summary>
        Guid ProductKey { get; }

        /// <summary>
        /// Gets the Short Article Number of the AddOn product
        /// </summary>
        string ShortArticleNumber { get; }
    }
}
