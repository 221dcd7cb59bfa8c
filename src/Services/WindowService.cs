/*
 * Toggles the app's first WinUI window between full-screen and default presentation, callable from
 * .NET or from JavaScript. The constructor stores itself in a static property so the static
 * JS-invokable method can reach an instance; before any is created, the JS call does nothing.
 */
using System.Linq;
using Microsoft.JSInterop;

namespace ElriRia.SensorTerminal.Services;

public class WindowService
{
    public static WindowService? Instance { get; private set; }

    public WindowService()
    {
        // The most recently constructed instance replaces any earlier one.
        Instance = this;
    }

    public void ToggleNativeFullscreen()
    {
        try
        {
            // Returns quietly when there is no window or its platform view is not a WinUI Window.
            var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (window == null) return;

            // The presenter belongs to AppWindow, so the window handle is converted to a WindowId
            // and then an AppWindow.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

            // Any exception in the toggle is swallowed.
            if (appWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
            {
                appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
            }
            else
            {
                appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
            }
        }
        catch (Exception)
        {
        }
    }

    [Microsoft.JSInterop.JSInvokable]
    public static void ToggleFullscreenFromJS()
    {
        Instance?.ToggleNativeFullscreen();
    }
}
