/*
 * A resource handler factory whose HasHandlers always reports true, while GetResourceHandler
 * returns null for every request.
 */
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace CEFSharpTest
{
    class ResourceHandlerFactory : IResourceHandlerFactory
    {

        public IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request)
        {
            return null;
        }

        public bool HasHandlers
        {
            get { return true; }
        }
    }
}
