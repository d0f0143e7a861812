using System.Windows.Forms;

namespace SubImagePreviewer;

/// <summary>
/// On net48 nothing generates this class, so it sets what Program needs before Application.Run.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
