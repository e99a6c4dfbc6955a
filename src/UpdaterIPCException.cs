/*
 * Exception type for updater IPC failures, built from a message alone.
 */
using System;

namespace EPNetUpdaterIPC
{
    public class UpdaterIPCException : Exception
    {
        #region Constructors, Destructors

        public UpdaterIPCException(string message) : base(message) { }

        #endregion
    }
}
