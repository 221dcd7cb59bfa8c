// Stand-in for the WinUI types that WindowService names, on a system MAUI does not support. The head's
// window handler gives the app's window one of these windows; it has no screen of its own here, so
// SetPresenter keeps the presenter kind and prints the change on the head's console.

using System.Runtime.CompilerServices;

namespace Microsoft.UI.Xaml
{
    public class Window { }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) => RuntimeHelpers.GetHashCode(target);
    }
}

namespace Microsoft.UI
{
    public struct WindowId
    {
        public ulong Value;
    }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(IntPtr hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind { Default, CompactOverlay, FullScreen, Overlapped }

    public class AppWindowPresenter
    {
        public AppWindowPresenterKind Kind { get; internal set; }
    }

    public class AppWindow
    {
        private static readonly Dictionary<WindowId, AppWindow> ById = new();

        public AppWindowPresenter Presenter { get; } = new();

        public static AppWindow GetFromWindowId(WindowId windowId)
        {
            lock (ById)
            {
                if (!ById.TryGetValue(windowId, out var appWindow)) ById[windowId] = appWindow = new AppWindow();
                return appWindow;
            }
        }

        public void SetPresenter(AppWindowPresenterKind kind)
        {
            Presenter.Kind = kind;
            Console.WriteLine($"Window presenter: {kind}");
        }
    }
}
