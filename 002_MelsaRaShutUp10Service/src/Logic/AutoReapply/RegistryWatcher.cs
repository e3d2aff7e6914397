using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    /// <summary>
    /// Event args for registry change notifications.
    /// </summary>
    internal class RegistryChangedEventArgs : EventArgs
    {
        public string KeyPath { get; }

        public RegistryChangedEventArgs(string keyPath)
        {
            KeyPath = keyPath;
        }
    }

    /// <summary>
    /// Monitors a registry key for changes using the Windows RegNotifyChangeKeyValue API.
    /// Raises events when changes are detected.
    /// </summary>
    internal class RegistryWatcher : IDisposable
    {
        #region Win32 API Constants and Methods

        /// <summary>
        /// RegNotifyChangeKeyValue returns its Win32 error code directly, so the code is read from
        /// the return value and not from GetLastError.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool watchSubtree,
            REG_NOTIFY_CHANGE notifyFilter,
            IntPtr hEvent,
            bool asynchronous);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string? lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;

        [Flags]
        private enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 0x01,
            ATTRIBUTES = 0x02,
            LAST_SET = 0x04,
            SECURITY = 0x08
        }

        #endregion

        private readonly RegistryKey _registryKey;
        private readonly string _keyPath;
        private readonly bool _watchSubtree;
        private IntPtr _eventHandle = IntPtr.Zero;
        private readonly object _handleLock = new object();
        /// <summary>
        /// Volatile because Start and SignalStop write it on other threads while the watch loop
        /// reads it.
        /// </summary>
        private volatile bool _isRunning = false;
        private Thread? _watchThread;
        private bool _disposed = false;

        /// <summary>
        /// Event raised when the monitored registry key changes.
        /// </summary>
        public event EventHandler<RegistryChangedEventArgs>? RegistryChanged;

        /// <summary>
        /// Gets whether the watcher is alive (thread is running and watching).
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (!_isRunning)
                    return false;
                
                // The flag alone would still read true after the thread ended on its own, for
                // example when arming failed, so the thread state is checked too.
                return _watchThread?.IsAlive ?? false;
            }
        }

        /// <summary>
        /// Creates a new registry watcher.
        /// </summary>
        /// <param name="registryKey">The registry key to monitor.</param>
        /// <param name="keyPath">The path of the registry key (for logging).</param>
        /// <param name="watchSubtree">Whether to watch subkeys recursively.</param>
        public RegistryWatcher(RegistryKey registryKey, string keyPath, bool watchSubtree = true)
        {
            _registryKey = registryKey ?? throw new ArgumentNullException(nameof(registryKey));
            _keyPath = keyPath ?? throw new ArgumentNullException(nameof(keyPath));
            _watchSubtree = watchSubtree;
        }

        /// <summary>
        /// Starts monitoring the registry key in a background thread.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
            {
                Logging.Internals.Log?.Debug("RegistryWatcher already running for {0}", _keyPath);
                return;
            }

            // If a previous thread is still draining (SignalStop
            // without WaitForStop), don't spawn a second one.
            if (_watchThread != null && _watchThread.IsAlive)
            {
                Logging.Internals.Log?.Debug("RegistryWatcher for {0} not restarted - previous thread still draining", _keyPath);
                return;
            }

            // Set before the thread starts, so the thread's early check under _handleLock does not
            // exit at once.
            _isRunning = true;
            _watchThread = new Thread(WatchRegistry)
            {
                IsBackground = true,
                Name = $"RegistryWatcher_{_keyPath}"
            };
            _watchThread.Start();
            Logging.Internals.Log?.Debug("Started RegistryWatcher for {0}", _keyPath);
        }

        /// <summary>
        /// Stops monitoring the registry key and waits for the thread to finish.
        /// </summary>
        public void Stop()
        {
            SignalStop();
            WaitForStop();
            Logging.Internals.Log?.Debug("Stopped RegistryWatcher for {0}", _keyPath);
        }

        /// <summary>
        /// Signals the watcher to stop without waiting for the thread to finish.
        /// Used for concurrent stop operations across multiple watchers.
        /// </summary>
        public void SignalStop()
        {
            if (!_isRunning)
                return;

            // Cleared before signalling, so the woken thread sees the stop and does not report the
            // wake as a change.
            _isRunning = false;

            // The lock keeps the thread's finally block from closing the handle between the check
            // and SetEvent. If the event does not exist yet, the thread's own check under this
            // lock makes it return before creating it.
            lock (_handleLock)
            {
                if (_eventHandle != IntPtr.Zero)
                {
                    SetEvent(_eventHandle);
                }
            }
        }

        /// <summary>
        /// Waits for the watcher thread to complete after SignalStop() has been called.
        /// </summary>
        public void WaitForStop()
        {
            if (_watchThread != null && _watchThread.IsAlive)
            {
                // The join is bounded to 5 seconds. On timeout the thread reference is kept, so
                // Start will not spawn a second thread until this one exits.
                if (!_watchThread.Join(TimeSpan.FromSeconds(5)))
                {
                    Logging.Internals.Log?.Debug("RegistryWatcher thread for {0} did not stop gracefully", _keyPath);
                    return;
                }
                _watchThread = null;
            }
        }

        /// <summary>
        /// Main watch loop that runs in background thread.
        /// </summary>
        private void WatchRegistry()
        {
            bool registryHandleAddRef = false;
            SafeRegistryHandle? registryHandle = null;

            try
            {
                // Get the registry handle with proper SafeHandle handling
                registryHandle = _registryKey.Handle;
                // Keeps the key handle from being closed, for example by Dispose, while the raw
                // handle is in use. The flag records whether a release is owed.
                registryHandle.DangerousAddRef(ref registryHandleAddRef);

                // Create event under lock to prevent race with Stop()
                lock (_handleLock)
                {
                    // Check if we were asked to stop before creating event
                    if (!_isRunning)
                    {
                        return;
                    }
                    // Manual reset, initially unsignalled: a signal from SignalStop stays set
                    // until it is reset, so it cannot be lost between waits.
                    _eventHandle = CreateEvent(IntPtr.Zero, true, false, null);
                }

                if (_eventHandle == IntPtr.Zero)
                {
                    Logging.Internals.Log?.Debug( "Failed to create event handle for RegistryWatcher {0}", _keyPath);
                    return;
                }

                // If the first registration fails no signal can ever come, so the thread ends and
                // IsAlive reports false.
                if (!ArmNotification(registryHandle))
                    return;

                while (_isRunning)
                {
                    // The 5-second timeout only loops back to recheck _isRunning.
                    uint result = WaitForSingleObject(_eventHandle, 5000);

                    if (result == WAIT_TIMEOUT)
                    {
                        continue;
                    }

                    // A wake after a stop request comes from SignalStop, not from the registry.
                    // Any result other than WAIT_OBJECT_0 or WAIT_TIMEOUT also ends the loop.
                    if (!_isRunning || result != WAIT_OBJECT_0)
                    {
                        if (result != WAIT_OBJECT_0)
                            Logging.Internals.Log?.Debug("WaitForSingleObject returned {0} for {1}", result, _keyPath);
                        break;
                    }

                    // Reset before re-arming; resetting afterwards could wipe a change signalled
                    // in between.
                    ResetEvent(_eventHandle);

                    // Each registration fires only once, so it is renewed before handlers run.
                    // That way changes made while a handler runs still signal.
                    if (!ArmNotification(registryHandle))
                    {
                        // Still raise the event even if re-registration failed
                        OnRegistryChanged();
                        // With no registration left nothing further can signal, so the thread
                        // exits and IsAlive turns false.
                        break;
                    }

                    Logging.Internals.Log?.Debug("Registry change detected for {0}", _keyPath);
                    OnRegistryChanged();
                }

            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug(ex, "Exception in RegistryWatcher thread for {0}", _keyPath);
            }
            finally
            {
                // Release handle reference if we added one
                if (registryHandleAddRef)
                {
                    // Released only when DangerousAddRef succeeded, keeping the reference count
                    // balanced.
                    registryHandle!.DangerousRelease();
                }

                // Clean up event handle under lock to prevent race conditions
                lock (_handleLock)
                {
                    // Zeroed under the lock so SignalStop never signals a closed handle.
                    if (_eventHandle != IntPtr.Zero)
                    {
                        CloseHandle(_eventHandle);
                        _eventHandle = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Registers for registry change notifications. Returns false on failure.
        /// </summary>
        private bool ArmNotification(SafeRegistryHandle handle)
        {
            // NAME covers subkeys added or removed; LAST_SET covers value writes. Attribute and
            // security changes are not watched. Asynchronous mode requires the event handle to be
            // created already.
            int result = RegNotifyChangeKeyValue(
                handle.DangerousGetHandle(),
                _watchSubtree,
                REG_NOTIFY_CHANGE.NAME | REG_NOTIFY_CHANGE.LAST_SET,
                _eventHandle,
                true);

            if (result != 0)
            {
                Logging.Internals.Log?.Debug("RegNotifyChangeKeyValue failed with code {0} for {1}", result, _keyPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Raises the RegistryChanged event.
        /// </summary>
        private void OnRegistryChanged()
        {
            // Handlers run on the watch thread. Their exceptions are logged and swallowed so that
            // a failing handler does not end watching.
            try
            {
                RegistryChanged?.Invoke(this, new RegistryChangedEventArgs(_keyPath));
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug(ex, "Exception in RegistryChanged event handler for {0}", _keyPath);
            }
        }

        /// <summary>
        /// Disposes the registry watcher and releases resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        /// <param name="disposing">True if called from Dispose(), false if called from finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Stop can return after its 5-second timeout with the thread still running. The
                // key is disposed anyway, and the AddRef keeps the native handle open until that
                // thread releases it.
                Stop();

                try
                {
                    // The watcher owns the key passed to its constructor.
                    _registryKey.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug(ex, "Error disposing watched registry key for {0}", _keyPath);
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Finalizer for cleanup if disposal wasn't called.
        /// </summary>
        ~RegistryWatcher()
        {
            // Only marks the object as disposed; the key and the thread are not touched from the
            // finalizer.
            Dispose(false);
        }
    }
}
