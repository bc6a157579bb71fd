using System;
using System.Runtime.Serialization;

namespace torneTec.SetupGen.PatchInstaller.torneTecPatch.Exceptions
{
    /// <summary>
    /// Exception for a failure while reading or writing a patch description. It provides the standard
    /// constructor set, including the serialization one, so it can cross serialization boundaries.
    /// </summary>
    [Serializable()]
    public class PatchDescriptionInitializationException : System.Exception
    {
        public PatchDescriptionInitializationException(): base()
        {
        }

        public PatchDescriptionInitializationException(string message): base(message)
        {
        }

        public PatchDescriptionInitializationException(string message, System.Exception inner): base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor. It rebuilds the exception from serialized data and must stay
        /// protected with this signature.
        /// </summary>
        protected PatchDescriptionInitializationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
