// Stands in for CefSharp (namespace CefSharp): the interfaces the handlers implement or receive,
// and Cef/CefSettings/CefCustomScheme as the start calls them. Written from the callers here.
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
    public interface IBrowser { }
    public interface IFrame { }
    public interface IWebBrowser { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string MimeType { get; set; }
    }

    public interface ICallback
    {
        void Continue();
    }

    public interface IResourceHandler
    {
        bool ProcessRequestAsync(IRequest request, ICallback callback);
        Stream GetResponse(IResponse response, out long responseLength, out string redirectUrl);
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IResourceHandlerFactory
    {
        bool HasHandlers { get; }
        IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request);
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme);
        }
    }

    public static class Cef
    {
        internal static CefSettings Settings;

        /// <summary>
        /// Keeps the settings for ChromiumWebBrowser.Load and always returns true, whereas
        /// CefSharp's Initialize starts the CEF runtime and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            Settings = settings;
            return true;
        }

        public static void Shutdown()
        {
            Settings = null;
        }
    }
}
