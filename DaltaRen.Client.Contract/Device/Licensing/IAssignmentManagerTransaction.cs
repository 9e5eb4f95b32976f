using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// IAssignmentManagerTransaction
    /// </summary>
    public interface IAssignmentManagerTransaction
    {
        /// <summary>
        /// Gets a value indicating whether this instance is alive, it means it has already committed or canceled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is alive; otherwise, <c>false</c>.
        /// </value>
        bool IsAlive { get; }

        /// <summary>
        /// Commits the changes.
        /// </summary>
        Task CommitAsync();

        /// <summary>
        /// Cancels the changes.
        /// </summary>
        void Cancel();
    }
}
