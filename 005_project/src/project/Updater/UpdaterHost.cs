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
            Timeouts = timeouts ?? new UpdaterTimeouts();
        }

        public IUpdaterSystem System { get; }
        public Func<UpdaterText, IUpdaterView> CreateView { get; }
        public UpdaterTimeouts Timeouts { get; }

        public static UpdaterHost CreateDefault()
        {
            return new UpdaterHost(
                new UpdaterSystem(),
                text => new UpdaterWindow(text, null));
        }
    }
}
