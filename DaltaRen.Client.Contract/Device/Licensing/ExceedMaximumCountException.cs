namespace DaltaRen.Client.Contract.Device.Licensing
{
    using System;

    /// <summary>
    /// Thrown if the maximum license count is exceeded.
    /// </summary>
    [Serializable]
    public class ExceedMaximumCountException : DrmException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExceedMaximumCountException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ExceedMaximumCountException(string message)
            : base(message)
        {
        }
    }
}
