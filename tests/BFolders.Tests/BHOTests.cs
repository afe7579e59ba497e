using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BFoldersIEExt;
using mshtml;
using SHDocVw;
using Xunit;

namespace BFolders.Tests
{
    // The extension as Internet Explorer runs it, with the desktop app's place taken by a listener
    public class BHOTests : IDisposable
    {
        readonly BFoldersMBHO _bho = new BFoldersMBHO ();
        readonly PageBrowser _browser = new PageBrowser ();
        /// <summary>
        /// Written by the listener thread and read by the test, so each add is locked.
        /// </summary>
        readonly List<String> _requests = new List<String> ();
        HttpListener _listener;
        PageWindow _win;

        // Called first by each test, so that the Controller sets its synchronization context on
        // the test's own thread, as Internet Explorer's thread has one
        void open () {
            _bho.SetSite (_browser);
            _win = _browser.load (ContentTests.URL, ContentTests.pageFile (ContentTests.LOGIN_FORM));
        }

        public void Dispose () {
            if (_listener != null) {
                _listener.Close ();
            }
            _bho.SetSite (null);
        }

        // Answers each request with the JSON given, under the status given
        void listen (String json, int status = 200) {
            _listener = new HttpListener ();
            _listener.Prefixes.Add ("http://127.0.0.1:8125/");
            _listener.Start ();
            var listener = _listener;
            new Thread (() => {
                // The Close in Dispose makes GetContext throw, which ends this loop through the
                // catch below.
                try {
                    while (true) {
                        var context = listener.GetContext ();
                        lock (_requests) {
                            _requests.Add (context.Request.RawUrl);
                        }
                        var bytes = Encoding.UTF8.GetBytes (json);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write (bytes, 0, bytes.Length);
                        context.Response.Close ();
                    }
                } catch (Exception) {
                }
            }) { IsBackground = true }.Start ();
        }

        /// <summary>
        /// Polls up to 500 times with 10 ms sleeps, about five seconds, then asserts, so a
        /// condition that is never met fails the test.
        /// </summary>
        static void waitFor (Func<bool> condition) {
            for (var i = 0; i < 500 && !condition (); ++i) {
                Application.DoEvents ();
                Thread.Sleep (10);
            }
            Assert.True (condition ());
        }

        /// <summary>
        /// Presses the key with Ctrl and Shift held, the letter's code serving as key code ('L' is
        /// 76).
        /// </summary>
        void press (char key) {
            ((PageDocument)_win.document).raiseKeyDown (true, true, key);
        }

        /// <summary>
        /// Values of the first form's inputs: [0] is user, [1] is pass.
        /// </summary>
        String[] values () {
            return ContentTests.form (_win).elements.Select (f => f.value).ToArray ();
        }

        Notification retryNotification () {
            return _bho._notificationBox.getNotificationWithValue ("b-folders-retry");
        }

        const String LOGIN_ANSWER = "{\"status\":\"OK\",\"login\":{\"url\":\"https://example.com/\",\"username\":\"bob\",\"password\":\"pw\",\"loginAid\":\"\"}}";

        [Fact]
        public void loginHotkeyQueriesAndFills () {
            open ();
            listen (LOGIN_ANSWER);
            press ('L');
            waitFor (() => values () [1] == "pw");
            Assert.Equal ("bob", values () [0]);
            // Single also checks that the hotkey made exactly one request.
            Assert.Equal ("/query?url=" + Uri.EscapeDataString (ContentTests.URL), _requests.Single ());
        }

        [Fact]
        public void generateHotkeyFillsPassword () {
            open ();
            listen ("{\"status\":\"OK\",\"password\":\"Gen123\"}");
            press ('G');
            waitFor (() => values () [1] == "Gen123");
            Assert.StartsWith ("/gen?url=", _requests.Single ());
        }

        [Fact]
        public void submitSendsSave () {
            open ();
            listen ("{\"status\":\"OK\",\"result\":true}");
            var form = ContentTests.form (_win);
            form.elements [0].value = "bob";
            form.elements [1].value = "p w";
            // The extension's onsubmit handler returns true, so the form is sent. The save request
            // carries the typed values, with the space escaped as %20, and formkind=login for a
            // form with one password field.
            form.raiseSubmit ();
            Assert.True (form.wasSent);
            waitFor (() => _requests.Count == 1);
            Assert.Equal ("/save?url=" + Uri.EscapeDataString (ContentTests.URL) + "&username=bob&password=p%20w&formkind=login", _requests [0]);
        }

        [Fact]
        public void retryAfterAppStartsFillsPage () {
            open ();
            // Nothing listens yet, so the query fails and a retry notification appears. Once the
            // app answers, the notification's button repeats the query, fills the page and closes
            // the notification.
            press ('L');
            waitFor (() => retryNotification () != null);
            listen (LOGIN_ANSWER);
            // Controls[0] is the notification's flow panel, and its one button is the retry
            // action.
            retryNotification ().Controls [0].Controls.OfType<Button> ().Single ().PerformClick ();
            waitFor (() => values () [1] == "pw");
            Assert.Null (retryNotification ());
        }

        // Runs what is posted to it when pumped, and tells whether it has run any, so that an exception
        // in a completion reaches the test, as Windows Forms on Internet Explorer's thread reports it;
        // Mono's context drops it
        class PumpedContext : SynchronizationContext
        {
            readonly Queue<Action> _posted = new Queue<Action> ();
            bool _ran;

            public override void Post (SendOrPostCallback d, object state) {
                lock (_posted) {
                    _posted.Enqueue (() => d (state));
                }
            }

            /// <summary>
            /// Runs at most one queued action per call and returns true once any action has run. So
            /// waitFor(context.pump) ends after the first completion, and an exception thrown in
            /// that completion leaves through pump into the test.
            /// </summary>
            public bool pump () {
                Action action;
                lock (_posted) {
                    action = _posted.Count > 0 ? _posted.Dequeue () : null;
                }
                if (action != null) {
                    _ran = true;
                    action ();
                }
                return _ran;
            }
        }

        // The app answering with an HTTP error leaves the page as it is
        [Theory]
        [InlineData ('L')]
        [InlineData ('G')]
        public void errorStatusFillsNothing (char key) {
            open ();
            var context = new PumpedContext ();
            SynchronizationContext.SetSynchronizationContext (context);
            listen ("", 500);
            press (key);
            waitFor (context.pump);
            // Both inputs still hold their empty initial values.
            Assert.Equal (new[] { "", "" }, values ());
        }

        [Theory]
        [InlineData ("E_BUSY", "B-Folders is busy")]
        [InlineData ("E_NOT_LOGGED_IN", "B-Folders database is locked")]
        public void statusShowsNotificationUntilNextPageLoad (String status, String message) {
            open ();
            listen ("{\"status\":\"" + status + "\"}");
            press ('L');
            waitFor (() => retryNotification () != null);
            Assert.Equal (message, retryNotification ().Controls [0].Controls [0].Text);
            // Loading again raises DocumentComplete, and onPageLoad closes a notification at
            // persistence 0 at once, so the retry notification is gone after this single load.
            _win = _browser.load (ContentTests.URL, ContentTests.pageFile (ContentTests.LOGIN_FORM));
            Assert.Null (retryNotification ());
        }
    }
}
