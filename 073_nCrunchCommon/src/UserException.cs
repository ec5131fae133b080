using System;
using System.Runtime.Serialization;

namespace nCrunch.Common
{
    /// <summary>
    /// A failure caused by the user's input or environment rather than by a fault in the product;
    /// its message is shown to the user as it is.
    /// </summary>
    [Serializable]
    public class UserException : Exception
    {
        public UserException(string message) : base(message)
        {
        }

        public UserException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UserException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
