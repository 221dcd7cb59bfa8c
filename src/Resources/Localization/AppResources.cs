/*
 * Declares an empty public AppResources class with no members.
 */
namespace ElriRia.SensorTerminal.Resources.Localization;

public class AppResources
{
}
