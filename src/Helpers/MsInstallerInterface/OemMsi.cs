/*
 * Declares the exception types used for Windows Installer work. MsiException is the common base,
 * MsiAccessException covers reading MSI databases, MsiTableNotFoundException is a narrower case of
 * it, and MsiInstallException covers installing. Catching MsiAccessException therefore also
 * catches MsiTableNotFoundException, and catching MsiException catches all of them.
 */
using System;

using WindowsInstaller;


using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.MsInstallerInterface
{
    #region OemMsi exception classes

    [Serializable]
    public class MsiException : ApplicationException
    {
        public MsiException() : base() { }
        public MsiException(string message) : base(message) { }
        public MsiException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The protected serialization constructor lets a [Serializable] exception be rebuilt from
        /// SerializationInfo; each subclass needs its own because constructors are not inherited.
        /// </summary>
        protected MsiException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context){}
    }

    [Serializable]
    public class MsiAccessException : MsiException
    {
        public MsiAccessException() : base() { }
        public MsiAccessException(string message) : base(message) { }
        public MsiAccessException(string message, Exception inner) : base(message, inner) { }
        protected MsiAccessException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context){}
    }

    /// <summary>
    /// Derives from MsiAccessException, so a handler for access errors receives it unless a more
    /// specific catch comes first.
    /// </summary>
    [Serializable]
    public class MsiTableNotFoundException : MsiAccessException
    {
        public MsiTableNotFoundException() : base() { }
        public MsiTableNotFoundException(string message) : base(message) { }
        public MsiTableNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected MsiTableNotFoundException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context){}
    }

    [Serializable]
    public class MsiInstallException : MsiException
    {
        public MsiInstallException() : base() { }
        public MsiInstallException(string message) : base(message) { }
        public MsiInstallException(string message, Exception inner) : base(message, inner) { }
        protected MsiInstallException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context){}
    }

    #endregion

}
