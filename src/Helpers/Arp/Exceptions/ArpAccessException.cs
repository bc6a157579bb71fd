using System;
using System.Runtime.Serialization;

namespace torneTec.SetupGen.Helpers.Arp.Exceptions
{
    /// <summary>
    /// Serializable, together with the protected serialization constructor, lets this exception be
    /// serialized under .NET Framework remoting and application domain boundaries.
    /// </summary>
    [Serializable]
    public class ArpAccessException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ArpAccessException() 
        { 
        }

        /// <summary>
        /// Constructor using a message to be given.
        /// </summary>
        public ArpAccessException(string message) : base(message) 
        { 
        }

        /// <summary>
        /// Constructor using a message to be given and a inner exception.
        /// </summary>
        public ArpAccessException(string message, Exception inner) : base(message, inner) 
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected ArpAccessException(SerializationInfo info, StreamingContext context) : base(info, context) 
        {
        }
    }
}
