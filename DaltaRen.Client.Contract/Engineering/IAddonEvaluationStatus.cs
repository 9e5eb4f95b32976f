using System;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Interface for applications which may bind license keys to activate evaluation mode of
    /// product related addons.
    /// </summary>
    public interface IAddonEvaluationStatus : IProductEvaluationStatus
    {
        /// <summary>
        /// Product Id
        /// </summary>
        Guid ProductKey { get; }
    }
}
