using System;

namespace Belrelin.Exceptions
{
    /// <summary>
    /// Exception thrown when a necessary step or operation is missed or cannot proceed.
    /// </summary>
    public class NecessaryStepMissException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the NecessaryStepMissException class.
        /// </summary>
        public NecessaryStepMissException() { }

        /// <summary>
        /// Initializes a new instance of the NecessaryStepMissException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public NecessaryStepMissException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the NecessaryStepMissException class with a specified error message
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public NecessaryStepMissException(string message, Exception innerException) : base(message, innerException) { }

    }
}
