/*
 * The start-up settings that newer .NET generates from the project file, written out for net48.
 */
namespace RigCard;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
