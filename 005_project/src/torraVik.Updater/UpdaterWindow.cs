/*
 * Shows a fixed-size progress dialog while a work delegate runs on a background thread, then
 * closes itself when that work ends. Run starts the message loop. When the form is first shown, it
 * starts a one-second elapsed timer and the worker thread. When the worker finishes, it allows
 * closing and posts Close. Run then rethrows any exception the work raised. The worker drives the
 * display through the IUpdaterView methods, which marshal onto the UI thread. Several status
 * labels share one slot, and each method switches their visibility. ShowFinal blocks the worker
 * until OK is clicked or the form closes.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace torraVik.Updater
{
    sealed class UpdaterWindow : Form, IUpdaterView
    {
        readonly UpdaterText _text;
        /// <summary>
        /// This is the ratio of screen DPI to 96. S uses it to turn 96-DPI layout units into
        /// pixels.
        /// </summary>
        readonly float _scale;
        readonly Func<DateTime> _clock;
        /// <summary>
        /// Elapsed time counts from construction, not from the moment the form is shown.
        /// </summary>
        readonly DateTime _startedAt;
        readonly Label _waiting;
        readonly Label _installing;
        readonly Label _hint;
        readonly Label _rebootRequired;
        readonly Label _relaunchFailed;
        readonly Label _launchFailed;
        readonly Label _timeout;
        readonly ProgressBar _progress;
        readonly Label _elapsed;
        readonly Button _skip;
        readonly Button _ok;
        readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// This gate is checked by OnFormClosing. It is set only when the work ends or startup in
        /// Shown fails.
        /// </summary>
        bool _allowClose;
        /// <summary>
        /// ApplyFinal sets this, so later ShowSlowInstall or ShowSkipCountdown calls cannot
        /// overwrite the final state.
        /// </summary>
        bool _finished;
        /// <summary>
        /// The worker thread or the Shown handler stores the exception here. Run rethrows it after
        /// the message loop returns.
        /// </summary>
        Exception _workError;
        /// <summary>
        /// Either the OK button or the form closing releases this, so a wait in ShowFinal ends in
        /// both cases.
        /// </summary>
        readonly ManualResetEventSlim _okClicked = new ManualResetEventSlim(false);

        public UpdaterWindow(UpdaterText text, Func<DateTime> clock = null)
        {
            _text = text;
            // UTC is the default so that changes to local time do not distort the elapsed display.
            _clock = clock ?? (() => DateTime.UtcNow);
            _startedAt = _clock();

            SuspendLayout();
            // Automatic scaling is off, so sizes already scaled by S are not scaled a second time.
            AutoScaleMode = AutoScaleMode.None;
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // IntPtr.Zero gives a screen device context. For example, DpiX 144 (150%) gives a
                // scale of 1.5.
                _scale = graphics.DpiX / 96f;
            }

            Name = "Updater.Window";
            Text = text.Title;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(440), S(160));

            // These six labels share the top slot. Only the waiting text starts visible. The
            // installing and reboot texts start empty because they need the target version.
            _waiting = CreateText("Updater.Waiting", text.Waiting, true);
            _installing = CreateText("Updater.Text", string.Empty, false);
            _rebootRequired = CreateText("Updater.RebootRequired", string.Empty, false);
            _relaunchFailed = CreateText("Updater.RelaunchFailed", text.RelaunchFailed, false);
            _launchFailed = CreateText("Updater.LaunchFailed", text.LaunchFailed, false);
            _timeout = CreateText("Updater.Timeout", text.Timeout, false);

            _hint = new Label
            {
                Name = "Updater.Hint",
                Text = text.Hint,
                Location = new Point(S(16), S(52)),
                Size = new Size(S(408), S(32)),
                AutoSize = false,
                UseMnemonic = false,
                Visible = false
            };

            _progress = new ProgressBar
            {
                Name = "Updater.Progress",
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Location = new Point(S(16), S(92)),
                Size = new Size(S(408), S(14))
            };

            _elapsed = new Label
            {
                Name = "Updater.Elapsed",
                Text = text.Elapsed(TimeSpan.Zero),
                Location = new Point(S(16), S(124)),
                Size = new Size(S(170), S(20)),
                AutoSize = false,
                UseMnemonic = false
            };

            _skip = new Button
            {
                Name = "Updater.Skip",
                Location = new Point(S(194), S(118)),
                Size = new Size(S(230), S(28)),
                UseVisualStyleBackColor = true,
                Visible = false
            };
            _skip.Click += (sender, args) => OnSkipClicked();

            _ok = new Button
            {
                Name = "Updater.Ok",
                Text = text.Ok,
                Location = new Point(S(334), S(118)),
                Size = new Size(S(90), S(28)),
                UseVisualStyleBackColor = true,
                Visible = false
            };
            // OK only releases the waiting worker. The form itself closes later, when the work
            // returns.
            _ok.Click += (sender, args) => _okClicked.Set();

            Controls.AddRange(new Control[]
            {
                _waiting, _installing, _rebootRequired, _relaunchFailed, _launchFailed,
                _timeout, _hint, _progress, _elapsed, _skip, _ok
            });

            // The timer ticks on the UI thread and only starts in the Shown handler.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (sender, args) => RefreshElapsed();

            ResumeLayout(false);
        }

        public event Action SkipRequested;

        internal WaitHandle OkClicked
        {
            get { return _okClicked.WaitHandle; }
        }

        int S(int dip)
        {
            // Math.Round rounds halves to even. For example, 14 at scale 1.25 is 17.5, which
            // rounds to 18.
            return (int)Math.Round(dip * _scale);
        }

        /// <summary>
        /// Every status label gets the same bounds, so visibility alone decides which one shows.
        /// </summary>
        Label CreateText(string name, string text, bool visible)
        {
            return new Label
            {
                Name = name,
                Text = text,
                Location = new Point(S(16), S(14)),
                Size = new Size(S(408), S(36)),
                AutoSize = false,
                UseMnemonic = false,
                Visible = visible
            };
        }

        /// <summary>
        /// Run blocks until the form closes. The work starts in Shown, so the window handle already
        /// exists when the worker calls Invoke or BeginInvoke. ExceptionDispatchInfo rethrows the
        /// work's exception with its original stack trace.
        /// </summary>
        public void Run(Action work)
        {
            Shown += (sender, args) =>
            {
                try
                {
                    _timer.Start();
                    new Thread(() => RunWork(work))
                    {
                        Name = "torraVik.Updater.Flow",
                        IsBackground = true
                    }.Start();
                }
                catch (Exception ex)
                {
                    // If starting the timer or the thread fails, the window closes at once and Run
                    // rethrows the failure.
                    _workError = ex;
                    _allowClose = true;
                    Close();
                }
            };

            Application.Run(this);
            if (_workError != null)
            {
                ExceptionDispatchInfo.Capture(_workError).Throw();
            }
        }

        void RunWork(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                _workError = ex;
            }
            finally
            {
                // This is set before Close is posted. Otherwise OnFormClosing would cancel the
                // close.
                _allowClose = true;
                try
                {
                    // Close is posted to the UI thread. If the handle is already gone, BeginInvoke
                    // throws InvalidOperationException, and that is ignored.
                    BeginInvoke(new Action(Close));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While work runs, every close attempt is cancelled, including Alt+F4, unless Windows
            // is shutting down or Task Manager is ending the task.
            if (!_allowClose &&
                e.CloseReason != CloseReason.WindowsShutDown &&
                e.CloseReason != CloseReason.TaskManagerClosing)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            // This releases a worker blocked in ShowFinal if the form closes before OK is clicked.
            _okClicked.Set();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }

            base.Dispose(disposing);
        }

        public void ShowWaiting()
        {
            OnUi(() =>
            {
                _waiting.Visible = true;
                _installing.Visible = false;
                _hint.Visible = false;
            });
        }

        public void ShowInstalling(string targetVersion)
        {
            OnUi(() =>
            {
                _installing.Text = _text.Installing(targetVersion);
                _waiting.Visible = false;
                _installing.Visible = true;
                _hint.Visible = true;
            });
        }

        /// <summary>
        /// This swaps the status text for the timeout message. The progress bar and elapsed time
        /// stay.
        /// </summary>
        public void ShowSlowInstall()
        {
            OnUi(() =>
            {
                if (_finished)
                {
                    return;
                }

                _waiting.Visible = false;
                _installing.Visible = false;
                _hint.Visible = false;
                _timeout.Visible = true;
            });
        }

        public void ShowSkipCountdown(int secondsLeft)
        {
            OnUi(() =>
            {
                if (_finished)
                {
                    return;
                }

                // For example, Skip(5) gives "Start without updating (5)".
                _skip.Text = _text.Skip(secondsLeft);
                _skip.Visible = true;
            });
        }

        public void HideSkip()
        {
            // This has no _finished check, but ApplyFinal hides the button anyway.
            OnUi(() => _skip.Visible = false);
        }

        public void ShowForeground()
        {
            // This is posted asynchronously, so the caller never waits for the UI thread. A
            // minimized window is restored before activation.
            OnUiAsync(() =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                Activate();
            });
        }

        public void ShowFinal(UpdaterFinalKind kind, string targetVersion)
        {
            // The final state is applied on the UI thread, and then the calling thread blocks. If
            // the form has already closed, OnFormClosed has set the event, so the wait returns
            // immediately.
            OnUi(() => ApplyFinal(kind, targetVersion));
            _okClicked.Wait();
        }

        internal void ApplyFinal(UpdaterFinalKind kind, string targetVersion)
        {
            // This stops the timer and refreshes once, so the shown elapsed time stays at the
            // moment of finishing.
            _finished = true;
            _timer.Stop();
            RefreshElapsed();
            _waiting.Visible = false;
            _installing.Visible = false;
            _hint.Visible = false;
            _timeout.Visible = false;
            _progress.Visible = false;
            _skip.Visible = false;

            switch (kind)
            {
                case UpdaterFinalKind.RebootRequired:
                    _rebootRequired.Text = _text.RebootRequired(targetVersion);
                    _rebootRequired.Visible = true;
                    break;
                case UpdaterFinalKind.RelaunchFailed:
                    _relaunchFailed.Visible = true;
                    break;
                case UpdaterFinalKind.LaunchFailed:
                    _launchFailed.Visible = true;
                    break;
                default:
                    // Any other kind, including a timeout, shows the timeout message.
                    _timeout.Visible = true;
                    break;
            }

            _ok.Visible = true;
            // With AcceptButton set, Enter also clicks OK.
            AcceptButton = _ok;
            _ok.Focus();
        }

        internal void RefreshElapsed()
        {
            _elapsed.Text = _text.Elapsed(_clock() - _startedAt);
        }

        void OnSkipClicked()
        {
            // The button is disabled on the first click, so SkipRequested is raised only once.
            // Nothing here enables it again.
            _skip.Enabled = false;
            SkipRequested?.Invoke();
        }

        void OnUiAsync(Action action)
        {
            // After the form is disposed, or once its handle is gone, the action is silently
            // dropped.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Calls from the UI thread run directly. Calls from other threads block in Invoke until
        /// the UI thread has run the action. Calls after the form closes do nothing.
        /// </summary>
        void OnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            if (!InvokeRequired)
            {
                action();
                return;
            }

            try
            {
                Invoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
