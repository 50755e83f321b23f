/*
 * Lets Velopack handle its startup hooks first, then initializes and runs the WPF App.
 */
using MicPen.Core;
using MicPen.UI;
using Velopack;

namespace MicPen;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        VelopackApp.Build().Run();

        App app = new();
        app.InitializeComponent();
        app.Run();
    }
}
