/*
 * Entry point: runs the WPF application on an STA thread, opening MainWindow.xaml as its first
 * window.
 */
using System;
using System.Windows;

namespace PNGAnalyzer
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main( )
        {
            var app = new App( ) { StartupUri = new Uri( "MainWindow.xaml", UriKind.Relative ), };
            app.InitializeComponent( );
            app.Run( );
        }
    }
}
