/*
 * Defines the base for stored-procedure writers. Subclasses implement Create, Update and Delete
 * for any parameter type, and report each outcome by calling the protected OnStoredProcSuccess or
 * OnStoredProcFail, which raise the matching public event.
 */
using System;

namespace DigitalStorageRepository.StoredProc
{
    public class StoredProcSuccessEventArgs : EventArgs
    {
        public string ExecutionResult { get; set; }
    }

    public class StoredProcFailEventArgs : EventArgs
    {
        public Exception StoredProcException { get; set; }
    }

    public abstract class StoredProcOperations
    {
        public event EventHandler<StoredProcSuccessEventArgs> OnStoredProcSuccessEventHandler;

        public event EventHandler<StoredProcFailEventArgs> OnStoredProcFailEvenHandler;

        public abstract void Create<T>(T parameter);

        public abstract void Update<T>(T parameter);

        public abstract void Delete<T>(T parameter);

        protected virtual void OnStoredProcSuccess(object sender, StoredProcSuccessEventArgs e)
        {
            // The null-conditional invoke means that with no subscribers the notice is dropped and
            // nothing is thrown; the fail helper below works the same way.
            OnStoredProcSuccessEventHandler?.Invoke(sender, e);
        }

        protected virtual void OnStoredProcFail(object sender, StoredProcFailEventArgs e)
        {
            OnStoredProcFailEvenHandler?.Invoke(sender, e);
        }
    }
}
