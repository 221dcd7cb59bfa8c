// Stand-in for MAUI's platform ApplicationHandler and WindowHandler on a system MAUI does not support:
// no platform application exists, so the application handler only carries the MauiContext and stops
// the head on "Terminate"; the window handler's platform view is the stand-in WinUI window.
using Microsoft.Maui.Handlers;

namespace ElriRia.SensorTerminal.Host;

public class HeadApplicationHandler : ElementHandler<IApplication, object>
{
    /// <summary>Application.Quit sends "Terminate".</summary>
    private static readonly CommandMapper<IApplication, HeadApplicationHandler> Commands = new()
    {
        ["Terminate"] = (handler, _, _) => handler._terminate(),
    };

    private readonly Action _terminate;

    public HeadApplicationHandler(IMauiContext context, Action terminate)
        : base(new PropertyMapper<IApplication, HeadApplicationHandler>(), Commands)
    {
        _terminate = terminate;
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => new();
}

public class HeadWindowHandler : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>
{
    public HeadWindowHandler(IMauiContext context)
        : base(new PropertyMapper<IWindow, HeadWindowHandler>())
    {
        SetMauiContext(context);
    }

    protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();
}
