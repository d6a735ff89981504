/*
 * Runs the WinForms program in-process and inspects its windows from timer ticks, because
 * Program.Main blocks in the message loop until its forms close. Each tick hands the open forms to
 * the test's step, which reads a value and closes forms so that Main returns. One test reads the
 * browser's text and then drives the custom scheme handler directly with a Reply fake; the other
 * passes a script as the argument and reads the message box it raises.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace CEFSharpTest.Tests
{
    public class StartTests
    {
        const string Greeting = "Hello CEF,这是我的一个测试";

        // Runs Program.Main as the start command does; step sees the open forms every 50 ms and closes them.
        static void Start(string arg, Action<Form[]> step)
        {
            // Past this deadline every open form is closed, newest first, so Main returns even
            // when step never closes one.
            var end = DateTime.Now.AddSeconds(10);
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var forms = Application.OpenForms.Cast<Form>().ToArray();
                    if (DateTime.Now > end) foreach (var f in forms.Reverse()) f.Close();
                    else if (forms.Length > 0) step(forms);
                };
                // Started before Main because Main does not return until the forms close; the
                // Forms timer's ticks run inside that message loop on the UI thread.
                timer.Start();
                Program.Main(arg == null ? new string[0] : new[] { arg });
            }
        }

        static ChromiumWebBrowser Browser(Form form) => form.Controls.OfType<ChromiumWebBrowser>().Single();

        [Fact]
        public void WindowShowsGreetingServedAsUtf8Html()
        {
            string shown = null;
            Start(null, forms => { shown = Browser(forms[0]).Text; forms[0].Close(); });
            Assert.Equal(Greeting, shown);

            var reply = new Reply();
            var handler = new MySchemeHandlerFactory().Create(null, null, "custom", null);
            // ProcessRequestAsync must both return true and call Continue on the callback it is
            // given.
            Assert.True(handler.ProcessRequestAsync(null, reply));
            Assert.True(reply.Continued);
            long length;
            string redirectUrl;
            handler.GetResponse(reply, out length, out redirectUrl);
            // A length of -1 is CefSharp's mark for a response of unknown length, and no redirect
            // is set.
            Assert.Equal((200, "text/html", -1L, (string)null), (reply.StatusCode, reply.MimeType, length, redirectUrl));
        }

        [Fact]
        public void ScriptCallOnBoundObjectShowsMessageBox()
        {
            string text = null;
            Start("jsObj.test('你好, CEF')", forms =>
            {
                // The box's class is not public, so it is found by type name and its text is read
                // from a non-public field; once the text is in hand, a later tick closes the main
                // form.
                var box = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box != null)
                {
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                }
                else if (text != null) forms[0].Close();
            });
            Assert.Equal("你好, CEF", text);
        }

        /// <summary>
        /// One object serves as both the response and the callback, so it records the status and
        /// MIME type and whether Continue was called.
        /// </summary>
        class Reply : IResponse, ICallback
        {
            public int StatusCode { get; set; }
            public string MimeType { get; set; }
            public bool Continued;
            public void Continue() { Continued = true; }
        }
    }
}
