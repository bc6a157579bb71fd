/*
 * Gives a distinct exception type that callers can catch on its own. Its four constructors only
 * pass through to System.Exception, and the protected one rebuilds an instance from serialized
 * data, which a [Serializable] exception needs.
 */
using System;
using System.Runtime.Serialization;

namespace torneTec.SetupGen.PatchInstaller.torneTecPatch.Exceptions
{
    [Serializable()]
    public class PatchArchiveExtractException : System.Exception
    {
        public PatchArchiveExtractException(): base()
        {
        }

        public PatchArchiveExtractException(string message): base(message)
        {
        }

        public PatchArchiveExtractException(string message, System.Exception inner): base(message, inner)
        {
        }

        protected PatchArchiveExtractException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
