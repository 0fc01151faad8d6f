namespace Zalbevan
{
    using System;

    [Flags]
    public enum ModifierKey
    {
        None = 0,
        Control = 1,
        Alt = 2,
        Win = 4,
        Shift = 8
    }

    public enum BalloonTipIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>The GUI calls the service can make into the native app.</summary>
    public interface INativeGui
    {
        void ShowUpdateAvailable(Boolean updateAvailable, String version, String downloadUrl);

        void ShowTrayIcon(Boolean show);

        void OpenConfigurationWindow();

        void CloseConfigurationWindow();

        Boolean IsConfigurationWindowOpen();

        ModifierKey GetModifierKeys();

        Int32 GetKeyboardDelay();

        Int32 GetKeyboardSpeed();

        Int32 GetDoubleClickTime();

        void ResetSystemIdleTimer();

        void StopZalbevan();

        void ShowBalloonTip(String text, String title = "", BalloonTipIcon balloonTipIcon = BalloonTipIcon.Info);

        void Beep();

        void ExecuteOnMainThread(Action action);

        void BeginExecuteOnMainThread(Action action);
    }

    /// <summary>The native app as the service uses it.</summary>
    public interface INativeApp
    {
        INativeGui Gui { get; }

        INativeMethods GetNativeMethods();
    }

    /// <summary>The native calls the service makes.</summary>
    public interface INativeMethods
    {
        /// <summary>The name of the application in front, or null.</summary>
        String GetFrontmostApplicationName();
    }
}
