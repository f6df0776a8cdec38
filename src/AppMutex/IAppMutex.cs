using System;
using BravaRex.Common;

namespace BravaRex.Core.Server.AppMutex
{
    /// <summary>Interface definition for exclusive application-wide lock singleton</summary>
    public interface IAppMutex
    {
        /// <summary>Supportability of the AppMutex</summary>
        bool Supported { get; }

        /// <summary>Event triggered when lock is acquired by remote process</summary>
        event Action<bool> AppMutexAcquired;

        /// <summary>
        /// Performs a query operation to determine whether or not
        /// the lock has already been acquired.
        /// May be expensive, so only use when necessary.
        /// </summary>
        bool QueryLockState();

        /// <summary>Attempts to acquire the lock</summary>
        bool AcquireLock();

        /// <summary>Attempts to release the lock</summary>
        bool ReleaseLock();
    }
}
