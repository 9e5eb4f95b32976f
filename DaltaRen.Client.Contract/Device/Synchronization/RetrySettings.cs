namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// The retry settings in case of synchronization or license upload failed caused by device communication issue.
    /// Notice: In general, we suggest no setting retry count on SCIL algorithm domain, because we will call device communication many times during the process, 
    /// if the fail is not caused by device communication, it will effect the performance and the user's experience, it is better to let the user to initiate the retry.
    /// </summary>
    public class RetrySettings
    {
        /// <summary>
        /// Gets or sets the retry count.
        /// </summary>
        /// <value>
        /// The retry count.
        /// </value>
        public int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the delay between two retry, in millisecond
        /// </summary>
        /// <value>
        /// The delay - ms.
        /// </value>
        public int Delay { get; set; }
    }
}
