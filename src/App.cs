/*
 * Gives the app one titled window that shows a new MainPage.
 */
using Microsoft.Maui.Controls;

namespace ElriRia.SensorTerminal;

public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(new MainPage()) { Title = "ESensors Terminal" };
}
