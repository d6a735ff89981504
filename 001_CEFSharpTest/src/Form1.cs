/*
 * A scheme handler factory creates a new resource handler for each request, and that handler
 * answers with one fixed UTF-8 HTML page served from memory. JavaScripObjTest separately shows the
 * string it is given in a message box.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;


namespace CEFSharpTest
{
    internal class JavaScripObjTest
    {
        public void Test(string t)
        {
            MessageBox.Show(t);
        }
    }

    class MySchemeHandlerFactory : ISchemeHandlerFactory
    {
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new MyResourceHandler();
        }
    }

    class MyResourceHandler : IResourceHandler
    {
        public Stream GetResponse(IResponse response, out long responseLength, out string redirectUrl)
        {
            // The meta charset tag declares UTF-8 to match this byte encoding, so the non-ASCII
            // heading text decodes correctly.
            var data = Encoding.UTF8.GetBytes("<html><head><meta charset='UTF-8'></head><body><h1>Hello CEF,这是我的一个测试</h1></body></html>");
            var stream = new MemoryStream(data);
            // To Set Charset http://magpcss.org/ceforum/viewtopic.php?f=6&t=12689
            response.StatusCode = (int)HttpStatusCode.OK;
            response.MimeType = "text/html";
            // A length of -1 marks the size as unknown, so the body is read until the stream ends.
            responseLength = -1;
            redirectUrl = null;
            return stream;
        }

        public bool ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return true;
        }
    }
}
