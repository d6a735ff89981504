using System;
using System.Windows.Forms;
using CefSharp;

namespace CEFSharpTest
{
    static class Program
    {
        // args[0], when given, is a script run on the page once the window shows, e.g. jsObj.test('hi').
        [STAThread]
        internal static void Main(string[] args)
        {
            var settings = new CefSettings();
            settings.RegisterScheme(new CefCustomScheme { SchemeName = "custom", SchemeHandlerFactory = new MySchemeHandlerFactory() });
            Cef.Initialize(settings);
            Application.Run(new Form1(args.Length > 0 ? args[0] : null));
            Cef.Shutdown();
        }
    }
}
