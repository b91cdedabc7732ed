/*
 * Keeps one updater per install folder and lets a later launch signal the running one. TryAcquire
 * creates a named mutex and treats an existing name as another updater; it then opens a named
 * auto-reset event watched by a thread-pool wait that calls onActivate on each signal. Release
 * stops the wait, closes the mutex and records any signal that slipped in late, so
 * ActivateRequested is final afterwards.
 */
using System;
using System.IO;
using System.Threading;

namespace torraVik.Updater
{
    /// <summary>
    /// Единственность обновления в пределах папки установки и запрос повторного запуска
    /// показать уже идущее обновление. Имена без префикса Global: обновление работает в сеансе
    /// пользователя.
    /// </summary>
    internal sealed class UpdaterInstance : IUpdaterInstance, IDisposable
    {
        internal static readonly TimeSpan CallbackWait = TimeSpan.FromSeconds(10);

        private readonly Mutex _mutex;
        private readonly EventWaitHandle _activate;
        private readonly RegisteredWaitHandle _registration;
        private readonly Action _onActivate;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can flip it exactly once across
        /// threads; 1 means released.
        /// </summary>
        private int _released;
        /// <summary>
        /// Volatile because the thread-pool callback and Release write it while the flow thread
        /// reads it.
        /// </summary>
        private volatile bool _activateRequested;

        private UpdaterInstance(Mutex mutex, EventWaitHandle activate, Action onActivate)
        {
            _mutex = mutex;
            _activate = activate;
            _onActivate = onActivate;
            if (activate != null)
            {
                // With an infinite timeout and no run-once flag, the callback fires for every Set,
                // and the auto-reset event clears itself for the next one.
                _registration = ThreadPool.RegisterWaitForSingleObject(activate, OnSignal, null, -1, false);
            }
        }

        public bool ActivateRequested { get { return _activateRequested; } }

        public static UpdaterInstance TryAcquire(string installFolder, Action onActivate, out string status)
        {
            status = string.Empty;
            Mutex mutex;
            bool created;
            try
            {
                // Uniqueness comes from who created the name, not from owning the mutex; the
                // handle stays open until Release so the name remains taken.
                mutex = new Mutex(false, UpdaterNames.Mutex(installFolder), out created);
            }
            catch (UnauthorizedAccessException)
            {
                // Мьютекс создан процессом с другим уровнем прав: обновление уже идёт.
                status = "already-running (мьютекс другого уровня прав)";
                return null;
            }
            // An existing mutex means another updater for the same folder, so the handle is closed
            // and null is returned with a status.
            if (!created)
            {
                mutex.Dispose();
                status = "already-running";
                return null;
            }
            EventWaitHandle activate = null;
            try
            {
                // The event name is derived from the mutex name; if it cannot be opened, an
                // instance is still returned, only without activation.
                activate = new EventWaitHandle(false, EventResetMode.AutoReset, UpdaterNames.Activate(installFolder));
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is WaitHandleCannotBeOpenedException
                || e is IOException || e is ArgumentException)
            {
                // Обновление идёт и без события активации.
                status = "activate-unavailable";
            }
            catch
            {
                // Any other exception closes the mutex first so a failed start does not keep the
                // name taken.
                mutex.Dispose();
                throw;
            }
            return new UpdaterInstance(mutex, activate, onActivate);
        }

        private void OnSignal(object state, bool timedOut)
        {
            if (timedOut)
            {
                return;
            }
            // Запрос запоминается всегда, даже если экземпляр уже освобождается.
            _activateRequested = true;
            // Once Release has begun, onActivate is no longer called, though the flag is still
            // set.
            if (Volatile.Read(ref _released) != 0)
            {
                return;
            }
            try
            {
                _onActivate();
            }
            catch (Exception)
            {
                // Ошибка обработчика не должна прерывать слушание.
            }
        }

        public void Release()
        {
            // Only the first call proceeds; Dispose and repeated Release calls do nothing.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }
            bool callbackBarrier = true;
            if (_registration != null)
            {
                using (ManualResetEvent unregistered = new ManualResetEvent(false))
                {
                    // Unregister with an event signals that event once running callbacks finish;
                    // callbackBarrier becomes false only if that takes longer than CallbackWait.
                    if (_registration.Unregister(unregistered))
                    {
                        callbackBarrier = unregistered.WaitOne(CallbackWait);
                    }
                }
            }
            _mutex.Dispose();
            if (_activate != null)
            {
                try
                {
                    // A Set that arrived after unregistering is still pending in the event; a
                    // zero-timeout wait consumes it and records the request.
                    if (_activate.WaitOne(0))
                    {
                        _activateRequested = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Дескриптор уже закрыт.
                }
                // If callbacks might still be running, the event is left open rather than disposed
                // under them.
                if (callbackBarrier)
                {
                    _activate.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Release();
        }
    }
}
