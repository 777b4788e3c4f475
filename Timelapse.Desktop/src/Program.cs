using System.Threading;
using Eto.Forms;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application(Eto.Platform.Detect);
        app.Run(Start(args));
    }

    /// <summary>
    /// Creates the main window as it expects: the UI context reaches it before CreateMenu attaches
    /// the frame events.
    /// </summary>
    public static MainForm Start(string[] args)
    {
        var form = new MainForm(args);
        form.synchContext = SynchronizationContext.Current;
        form.CreateMenu();
        return form;
    }
}
