namespace BeldaZo.Native
{
    using Zalbevan;

    /// <summary>The macOS native app: its GUI, its native methods and the sleep manager.</summary>
    public class NativeAppMac : INativeApp
    {
        private readonly NativeMethodsMac _nativeMethods = new NativeMethodsMac();

        public NativeAppMac(INativeGui gui)
        {
            this.Gui = gui;
        }

        public INativeGui Gui { get; }

        public void Start()
        {
            SystemSleepManager.Instance.Start();
        }

        public void Stop()
        {
            SystemSleepManager.Instance.Stop();
        }

        public INativeMethods GetNativeMethods()
        {
            return this._nativeMethods;
        }
    }
}
