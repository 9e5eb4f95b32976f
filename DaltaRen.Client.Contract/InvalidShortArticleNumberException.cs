using System;

namespace DaltaRen.Client.Contract
{
    /// <summary>
    /// Thrown if short article number is invalid.
    /// </summary>
    [Serializable]
    public class InvalidShortArticleNumberException : DrmException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidShortArticleNumberException"/> class.
        /// </summary>
        public InvalidShortArticleNumberException() : base("The given short article number is incorrect.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidShortArticleNumberException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidShortArticleNumberException(string message) : base(message)
        {
        }
    }
}
