using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace CEFSharpTest
{
    partial class Form1 : Form
    {
        public Form1(string script)
        {
            Text = "CEFSharpTest";
            ClientSize = new Size(800, 600);
            var browser = new ChromiumWebBrowser("custom://cefsharp/home") { Dock = DockStyle.Fill };
            browser.ResourceHandlerFactory = new ResourceHandlerFactory();
            browser.RegisterJsObject("jsObj", new JavaScripObjTest());
            Controls.Add(browser);
            if (script != null)
                Shown += (s, e) => browser.ExecuteScriptAsync(script);
        }
    }
}
