/*
 * Per-user application data folders: the same "TicketPrinterAgent" folder that holds license.dat,
 * and its logs subfolder.
 */
namespace TicketPrinterAgent.Helpers;

public static class AppPaths
{
    public static string AppDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TicketPrinterAgent");

    public static string LogsDirectory => Path.Combine(AppDataDirectory, "logs");
}
