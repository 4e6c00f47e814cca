namespace ZenlaNex;

/// <summary>
/// The start-up settings that the .NET WinForms SDK would generate: visual styles and GDI+ text.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
