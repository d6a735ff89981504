// Stands in for CefSharp.WinForms' ChromiumWebBrowser: a plain renderer, no HTML engine. A load asks the
// ResourceHandlerFactory, else the scheme handler registered with Cef, decodes the body by its declared
// charset and shows the page's text; ExecuteScriptAsync runs only name.method('text') on a bound object.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            BackColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold);
            ResizeRedraw = true;
        }

        public string Address { get; private set; }

        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public void RegisterJsObject(string name, object objectToBind)
        {
            objects[name] = objectToBind;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }

        public void Load(string url)
        {
            Address = url;
            var request = new Request { Url = url };
            var handler = ResourceHandlerFactory != null && ResourceHandlerFactory.HasHandlers
                ? ResourceHandlerFactory.GetResourceHandler(this, null, null, request) : null;
            if (handler == null)
            {
                var scheme = Cef.Settings?.Schemes.Find(s => string.Equals(s.SchemeName, new Uri(url).Scheme, StringComparison.OrdinalIgnoreCase));
                if (scheme == null) { Show("ERR_UNKNOWN_URL_SCHEME"); return; }
                handler = scheme.SchemeHandlerFactory.Create(null, null, scheme.SchemeName, request);
            }
            // The handler runs on the calling thread and its bool result is ignored, whereas in
            // CefSharp a false return cancels the request.
            handler.ProcessRequestAsync(request, new Callback(() => Read(handler)));
        }

        void Read(IResourceHandler handler)
        {
            var response = new Response();
            long length;
            string redirectUrl;
            // The status code the handler sets is never read, so an error status still shows the
            // body, unlike CefSharp, which passes the status on to Chromium.
            var stream = handler.GetResponse(response, out length, out redirectUrl);
            if (redirectUrl != null) { Load(redirectUrl); return; }
            var body = new MemoryStream();
            stream.CopyTo(body);
            var n = (int)(length < 0 ? body.Length : Math.Min(length, body.Length));
            var latin1 = Encoding.GetEncoding("iso-8859-1");
            var charset = Regex.Match(latin1.GetString(body.GetBuffer(), 0, n), @"charset=['""]?([\w-]+)", RegexOptions.IgnoreCase);
            var text = (charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : latin1).GetString(body.GetBuffer(), 0, n);
            if (response.MimeType == "text/html")
                text = WebUtility.HtmlDecode(Regex.Replace(text, @"<head.*?</head>|<[^>]*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase));
            Show(text.Trim());
        }

        void Show(string text)
        {
            Text = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -10, -10), ForeColor, TextFormatFlags.WordBreak);
        }

        public void ExecuteScriptAsync(string script)
        {
            BeginInvoke((Action)(() => Run(script)));
        }

        void Run(string script)
        {
            var call = Regex.Match(script, @"^\s*(\w+)\.(\w+)\(\s*(['""])(.*?)\3\s*\)\s*;?\s*$");
            object target = null;
            var method = call.Success && objects.TryGetValue(call.Groups[1].Value, out target)
                ? target.GetType().GetMethods().FirstOrDefault(m => char.ToLowerInvariant(m.Name[0]) + m.Name.Substring(1) == call.Groups[2].Value)
                : null;
            // An unmatched call only writes to standard error, where CefSharp would raise the
            // error inside the page's JavaScript.
            if (method == null) { Console.Error.WriteLine("Uncaught error in script: " + script); return; }
            method.Invoke(target, new object[] { call.Groups[4].Value });
        }

        class Request : IRequest
        {
            public string Url { get; set; }
        }

        class Response : IResponse
        {
            public int StatusCode { get; set; }
            public string MimeType { get; set; }
        }

        class Callback : ICallback
        {
            readonly Action next;

            public Callback(Action next) { this.next = next; }

            public void Continue() { next(); }
        }
    }
}
