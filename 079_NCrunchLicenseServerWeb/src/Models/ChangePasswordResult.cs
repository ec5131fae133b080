/*
 * Holds a password-change message and its message class, both set by the constructor and read-only
 * outside it.
 */
using System.Web;

namespace NCrunch.LicenseServer.Web.Models
{
    public class ChangePasswordResult
    {
        public ChangePasswordResult(string message, string messageClass)
        {
            Message = message;
            MessageClass = messageClass;
        }

        /// <summary>
        /// Private setters keep both values fixed once the constructor has run.
        /// </summary>
        public string Message { get; private set; }
        public string MessageClass { get; private set; }
    }
}
