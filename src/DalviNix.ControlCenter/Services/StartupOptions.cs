/*
 * Turns command-line arguments into startup options: install runs at startup when any argument
 * equals --install-dalvinix, ignoring letter case.
 */
namespace DalviNix.ControlCenter.Services;

public sealed record StartupOptions(bool RunInstallOnStartup)
{
    public const string InstallArgument = "--install-dalvinix";

    public static StartupOptions FromArguments(IEnumerable<string> arguments)
    {
        return new StartupOptions(arguments.Any(argument =>
            string.Equals(argument, InstallArgument, StringComparison.OrdinalIgnoreCase)));
    }
}
