/*
 * Bundles the system services, the view factory and the timeouts that Run passes to UpdaterFlow.
 * CreateDefault picks UpdaterSystem on Win32NT and LinuxUpdaterSystem elsewhere, and builds each
 * view as an UpdaterWindow.
 */
using System;

namespace torraVik.Updater
{
    internal sealed class UpdaterHost
    {
        public UpdaterHost(IUpdaterSystem system, Func<UpdaterText, IUpdaterView> createView,
            UpdaterTimeouts timeouts = null)
        {
            System = system;
            CreateView = createView;
            // A null timeouts argument means the defaults from UpdaterTimeouts.
            Timeouts = timeouts ?? new UpdaterTimeouts();
        }

        public IUpdaterSystem System { get; }
        public Func<UpdaterText, IUpdaterView> CreateView { get; }
        public UpdaterTimeouts Timeouts { get; }

        public static UpdaterHost CreateDefault()
        {
            return new UpdaterHost(
                // Вне Windows хозяин — заглушка из stubs/UpdaterHost.
                Environment.OSVersion.Platform == PlatformID.Win32NT ? (IUpdaterSystem)new UpdaterSystem() : new LinuxUpdaterSystem(),
                text => new UpdaterWindow(text, null));
        }
    }
}
