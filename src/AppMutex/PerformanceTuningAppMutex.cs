using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;

namespace BravaRex.Core.Server.AppMutex
{
    /// <summary>
    /// Implementation which wraps the PerformanceTuningAppMutex of the
    /// NativeServiceUtilities.dll.  This allows for an application-wide,
    /// exclusive lock acquisition which other clients can be notified
    /// concerning.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", 
        Justification = "Attached to process lifecycle")]
    public class PerformanceTuningAppMutex : IAppMutex
    {
        /// <summary>Private delegate used to call back the acquire lock handler</summary>
        /// <param name="thisProcess">True if the lock was acquired by the callback receiver</param>
        private delegate void MutexAcquiredCallback(bool thisProcess);

        /// <summary>Enclosing class of the native methods</summary>
        class PerformanceTuningAppMutexUnmanagedMethods
        {        
            // Disable warning for critical exception issues of p-invoke
            #pragma warning disable 6522   

            /// <summary>Class constructor is made private so that no instances can be instantiated</summary>
            private PerformanceTuningAppMutexUnmanagedMethods() { }        

            /// <summary>P-invoke to the IsInitialized method</summary>
            /// <returns>If not supported, this method will always return false</returns>
            [DllImport("NativeServiceUtilities.dll", EntryPoint = "IsInitialized")]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool IsInitialized();

            /// <summary>P-invoke to the QueryMutexAcquired method</summary>
            /// <returns>An value of true indicates the mutex has been acquired</returns>
            [DllImport("NativeServiceUtilities.dll", EntryPoint = "QueryMutexAcquired")]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool QueryMutexAcquired();
            
            /// <summary>P-invoke to the RegisterMutexAcquiredCallback method</summary>
            /// <param name="callbackMethod">Delegate pointer to the callback method</param>
            [DllImport("NativeServiceUtilities.dll", EntryPoint = "RegisterMutexAcquiredCallback")]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool RegisterMutexAcquiredCallback(MutexAcquiredCallback callbackMethod);
            
            /// <summary>P-invoke to the AcquirePerfTuneLock method</summary>
            /// <returns>True if acquire operation was successful</returns>
            [DllImport("NativeServiceUtilities.dll", EntryPoint = "AcquirePerfTuneLock")]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool AcquirePerfTuneLock();

            /// <summary>P-invoke to the ReleasePerfTuneLock method</summary>
            /// <returns>True if release operation was successful</returns>
            [DllImport("NativeServiceUtilities.dll", EntryPoint = "ReleasePerfTuneLock")]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool ReleasePerfTuneLock();

            /// <summary>Wraps the IsInitialized method</summary>
            public static bool IsInitializedUM() { return IsInitialized(); }

            /// <summary>Wraps the QueryMutexAcquired method</summary>
            public static bool QueryMutexAcquiredUM() { return QueryMutexAcquired(); }

            /// <summary>Wraps the RegisterMutexAcquiredCallback method</summary>
            /// <param name="callbackMethod">Delegate pointer used for callback</param>
            public static bool RegisterMutexAcquiredCallbackUM(MutexAcquiredCallback callbackMethod)
            { return RegisterMutexAcquiredCallback(callbackMethod); }

            /// <summary>Wraps the AcquirePerfTuneLock method</summary>
            public static bool AcquirePerfTuneLockUM() { return AcquirePerfTuneLock(); }

            /// <summary>Wraps the ReleasePerfTuneLock method</summary>
            public static bool ReleasePerfTuneLockUM() { return ReleasePerfTuneLock(); }
            #pragma warning restore
        }

        /// <summary>This is the delegate which is registered with the PerformanceTuningAppMutex</summary>
        readonly MutexAcquiredCallback acquireDelegate;

        /// <summary>Event triggered when lock is acquired by remote process</summary>
        public event Action<bool> AppMutexAcquired = delegate { };

        /// <summary>Constructor</summary>
        public PerformanceTuningAppMutex ()
        {
            Log.LogImportant("Initializing performance tuning application mutex");

            // Supported is set to true only after the initialization check and the callback
            // registration both finish; any early return or exception leaves the instance
            // unsupported.
            Supported = false;

            try
            {
                if (!PerformanceTuningAppMutexUnmanagedMethods.IsInitializedUM())
                {
                    Log.LogError("Error condition in app mutex - IsInitialized call returned false");
                    // On this path acquireDelegate stays null and no callback is registered, so
                    // AppMutexAcquired will never fire.
                    return;
                }

                // Register callback
                acquireDelegate = (bool thisProc) => AppMutexAcquired(thisProc);
                // The delegate is kept in a readonly field because native code holds only a
                // function pointer; without this managed reference the garbage collector could
                // collect the delegate while the native side may still call it. The result of
                // registration is ignored, so Supported becomes true even if the native call
                // returns false.
                PerformanceTuningAppMutexUnmanagedMethods.RegisterMutexAcquiredCallbackUM(acquireDelegate);
                Log.LogInformation("Mutex initialized and acquisition callback registered");

                Supported = true;
            }
            catch(Exception e)
            {
                // This also catches a missing NativeServiceUtilities.dll or a missing entry point,
                // which appear on the first P/Invoke call; the instance then works as a harmless
                // no-op.
                Log.LogError(e.ToString() + 
                    "Exception caught attempting to initialze performance tuning app mutex - Support disabled");
                // Set again here because an exception thrown after the assignment to true would
                // otherwise leave support enabled.
                Supported = false;
            }
        }

        /// <summary>Supportability of the AppMutex</summary>
        public bool Supported { get; private set; }

        /// <summary>
        /// Performs a query operation to see whether or not
        /// the lock has already been acquired.
        /// May be expensive, so only use when necessary.
        /// </summary>
        public bool QueryLockState()
        {
            bool status = false;

            if (Supported)
            {
                Log.LogInformation("Attempting to query performance tuning mutex");
                try
                {
                    status = PerformanceTuningAppMutexUnmanagedMethods.QueryMutexAcquiredUM();
                    Log.LogInformation("Query operation completed - Success: {0}", status);
                }
                catch(Exception e)
                {
                    Log.LogError(e.ToString() +
                        "Exception caught attempting to perform a mutex query operation - Disabling support");
                    // One exception switches support off for the rest of the object's life; later
                    // calls return their unsupported defaults and never retry the native library.
                    Supported = false;
                }  
            }

            // Unlike acquire and release, an unsupported or failed query reports false, meaning
            // the lock is seen as not held.
            return status;
        }
        
        /// <summary>Attempts to acquire the lock</summary>
        public bool AcquireLock()
        {
            // Starts true so the unsupported path reports success; inside the supported branch it
            // is reset to false so an exception leaves a failure result.
            bool success = true;

            if (Supported)
            {
                success = false;
                Log.LogInformation("Attempting to acquire performance tuning mutex");
                try
                {
                    success = PerformanceTuningAppMutexUnmanagedMethods.AcquirePerfTuneLockUM();
                    Log.LogInformation("Acquire operation completed - Success: {0}", success);
                }
                catch (Exception e)
                {
                    Log.LogError(e.ToString() +
                        "Exception caught attempting to perform a mutex acquire operation - Disabling support");
                    // After this, the lock state on the native side is unknown, yet further
                    // AcquireLock and ReleaseLock calls will return true.
                    Supported = false;
                }
            }

            // When support is off, this returns true without calling native code, so callers
            // cannot tell a skipped acquire from a granted one; check Supported if that difference
            // matters.
            return success; 
        }

        /// <summary>Attempts to release the lock</summary>
        public bool ReleaseLock()
        {
            bool success = true;

            if (Supported)
            {
                success = false;
                Log.LogImportant("Attempting to release performance tuning mutex");
                try
                {
                    success = PerformanceTuningAppMutexUnmanagedMethods.ReleasePerfTuneLockUM();
                    Log.LogImportant("Release operation completed - Success: {0}", success);
                }
                catch (Exception e)
                {
                    Log.LogError(e.ToString() +
                        "Exception caught attempting to perform a mutex release operation - Disabling support");
                    Supported = false;
                }
            }
            
            // As with AcquireLock, an unsupported instance reports a successful release without
            // touching the native lock.
            return success; 
        }
    }
}
