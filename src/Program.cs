/*
 * Lets Velopack handle its install and update arguments first, then runs the WPF app and exits the
 * process with its exit code.
 */
using System;
using System.Windows;
using Velopack;

namespace JaldeNo;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .SetArgs(args)
            .Run();

        var application = new App();
        application.InitializeComponent();
        application.ShutdownMode = ShutdownMode.OnMainWindowClose;

        Environment.Exit(application.Run());
    }
}
