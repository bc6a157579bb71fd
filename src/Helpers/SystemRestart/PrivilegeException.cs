using System;

namespace torneTec.SetupGen.Helpers.SystemRestart
{
    /// <summary>
    /// Represents an exception while elevating process privilege
    /// </summary>
    public class PrivilegeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the PrivilegeException class with a default error message.
        /// </summary>
        public PrivilegeException() { }

        /// <summary>
        /// Initializes a new instance of the PrivilegeException class with a custom error message.
        /// </summary>
        public PrivilegeException(string message) : base(message) { }
    }
}
