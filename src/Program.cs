using Mivovo.Services;

namespace Mivovo;

/// Plain entry point: Velopack hooks run before anything else
public static class Program
{
    [System.STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks run first and can end the process before folders or UI are touched.
        Velopack.VelopackApp.Build()
            .SetArgs(args)
            .Run();
        AppFolders.Settle();
        var app = new App();
        // A custom Main skips the generated one, so App.xaml resources load only through this
        // call.
        app.InitializeComponent();
        app.Run();
    }
}
