/*
 * Starts the previewer on an STA thread and passes the first command-line argument, if any, as a
 * file to open once the form is shown. UI-thread exceptions are routed to a message box with their
 * full text, and an exception that escapes Run is shown as a startup error.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SubImagePreviewer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += static (_, e) =>
            MessageBox.Show(e.Exception.ToString(), "SUB Image Previewer Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        try
        {
            Application.Run(new MainForm(args.FirstOrDefault()));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
