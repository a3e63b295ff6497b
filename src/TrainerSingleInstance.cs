/*
 * Lets only one trainer run per Windows user and passes "show the panel" requests from later
 * launches to it. The first process creates a named mutex built from the purpose and the user's
 * SID and, as owner, an auto-reset event; Attach then queues showPanel onto its form whenever the
 * event is set. A later process is not the owner and calls SignalOwner to set that event. Dispose
 * unregisters the wait, closes the event and releases the mutex when owned.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace GarvoVio
{
    /// <summary>Current-SID owner plus an auto-reset event for focus-safe overlay show.</summary>
    internal sealed class TrainerSingleInstance : IDisposable
    {
        private readonly Mutex mutex;
        private readonly EventWaitHandle showEvent;
        private readonly string eventName;
        private RegisteredWaitHandle waiter;
        internal readonly bool IsOwner;
        internal TrainerSingleInstance() : this("GarvoVioTrainer") { }
        internal TrainerSingleInstance(string purpose)
        {
            // The purpose becomes part of a kernel object name, so backslash, slash and NUL are
            // refused.
            if (string.IsNullOrEmpty(purpose) || purpose.IndexOfAny(new char[] { '\\', '/', '\0' }) >= 0)
                throw new ArgumentException("Invalid owner purpose.");
            string sid;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Mono does not implement User; its Name still tells the users apart.
                try { sid = identity.User.Value; }
                catch (NotImplementedException) { sid = identity.Name; }
            }
            // The Local\ prefix keeps the names within the current session, and the SID keeps them
            // per user.
            string baseName = "Local\\" + purpose + "." + sid;
            eventName = baseName + ".ShowPanel";
            // IsOwner is true only if this call created the mutex; only the owner creates the
            // event.
            mutex = new Mutex(true, baseName, out IsOwner);
            if (IsOwner) showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        }
        internal void Attach(Form form, Action showPanel)
        {
            if (!IsOwner) throw new InvalidOperationException("Only the owner may attach UI.");
            if (form.Handle == IntPtr.Zero) throw new InvalidOperationException("The owner window handle could not be created.");
            // The callback runs on a thread-pool thread and hands showPanel to the UI thread with
            // BeginInvoke; it is not one-shot, and the auto-reset event wakes it once per Set. An
            // InvalidOperationException from a handle closed in the meantime is ignored.
            waiter = ThreadPool.RegisterWaitForSingleObject(showEvent, delegate(object state, bool timedOut)
            {
                if (!form.IsDisposed && form.IsHandleCreated)
                {
                    try { form.BeginInvoke(showPanel); }
                    catch (InvalidOperationException) { }
                }
            }, null, Timeout.Infinite, false);
        }
        internal void SignalOwner()
        {
            // Up to 10 tries, 100 ms apart (about one second), cover an owner that holds the mutex
            // but has not created its event yet; after that a message is shown instead.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    using (EventWaitHandle signal = EventWaitHandle.OpenExisting(eventName)) { signal.Set(); }
                    return;
                }
                catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(100); }
            }
            MessageBox.Show("The trainer is already starting or closing. Open its shortcut again after that finishes.", "Fallout 4 Trainer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        public void Dispose()
        {
            if (waiter != null) waiter.Unregister(null);
            if (showEvent != null) showEvent.Dispose();
            if (IsOwner)
            {
                // ReleaseMutex throws ApplicationException on a thread that does not own the
                // mutex; that is ignored so Dispose still closes the handle.
                try { mutex.ReleaseMutex(); }
                catch (ApplicationException) { }
            }
            mutex.Dispose();
        }
    }
}
