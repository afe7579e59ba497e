/*
 * Links the browser helper object to a local HTTP service. Hotkeys send query or gen requests, and
 * the answers are filled into the page through Content. Submitted forms are captured and sent as
 * save requests. Every request goes through sendCommand, which downloads on a BackgroundWorker and
 * handles the reply on the thread that created the controller. Failures show a Retry notification;
 * its fixed id keeps at most one such prompt, and each new request closes it first.
 */
using System;
using mshtml;
using System.Windows.Forms;
using System.Net;
using System.ComponentModel;
using System.Threading;
using SHDocVw;
using LitJson;
using System.IO;
using System.Linq;

namespace BFoldersIEExt
{
    // This is not Singleton
    class Controller
    {
        BFoldersMBHO _bho;

        /// <summary>
        /// Notification box key used to find and replace the single retry prompt.
        /// </summary>
        static readonly String RETRY_NOTIFICATION_ID = "b-folders-retry";
        static readonly String GENPASSWORD_NOTIFICATION_ID = "b-folders-gen-password";

        public Controller (BFoldersMBHO bho)
        {
            _bho = bho;
            // Installs a Windows Forms synchronization context on this thread, so BackgroundWorker
            // completion handlers started here run back on this thread, where the DOM and
            // notifications are touched.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
    
        /// <summary>
        /// Status OK calls the callback. The locked and busy statuses offer a retry when
        /// shouldAskToRetry is set. Any other status is dropped without calling back.
        /// </summary>
        void sendCommand (String pathAndQueryString, ResponseCallback callback, Boolean shouldAskToRetry) {
            closeAskToRetry ();
	
            var bw = new BackgroundWorker();

            // what to do in the background thread
            bw.DoWork += new DoWorkEventHandler(delegate(object sender, DoWorkEventArgs e) {
                try {
                    var webClient = new WebClient();
                    var bytes = webClient.DownloadData("http://127.0.0.1:8125/" + pathAndQueryString);
                    var responseDataStr = System.Text.Encoding.UTF8.GetString(bytes);
                    e.Result = JsonMapper.ToObject<Response>(responseDataStr);
                } catch (WebException ex) {
                    // Only the WebExceptionStatus is kept, which lets the completion handler tell
                    // an HTTP error reply from a failure to connect.
                    e.Result = ex.Status;
                }
            });

            // what to do when worker completes its task (notify the user)
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                delegate(object sender, RunWorkerCompletedEventArgs e) {
                    if (e.Result is Response) {
                        var response = e.Result as Response;
                        if(response.status == "OK") {
                            callback(response);
                        } else if (response.status == "E_NOT_LOGGED_IN") {
                            if (shouldAskToRetry) {
                                askToRetry ("B-Folders database is locked", pathAndQueryString, callback);
                            }
                        } else if (response.status == "E_EDIT") {
                            if (shouldAskToRetry) {
                                askToRetry ("B-Folders is busy because an item is being edited.", pathAndQueryString, callback);
                            }
                        } else if (response.status == "E_BUSY") {
                            if (shouldAskToRetry) {
                                askToRetry ("B-Folders is busy", pathAndQueryString, callback);
                            }
                        }
                    } else {
                        var webExceptionStatus = (WebExceptionStatus)e.Result;
                        // ProtocolError means the service answered with an HTTP error status, so
                        // the callback runs with null and no retry is offered.
                        if(webExceptionStatus == WebExceptionStatus.ProtocolError) {
                            callback(null);
                        } else {
                            if (shouldAskToRetry) {
                                askToRetry ("B-Folders is not running", pathAndQueryString, callback);
                            }
                        }
                    }
                }
            );

            // start the background worker
            bw.RunWorkerAsync();
        }

        void closeAskToRetry () {
            var notification = _bho._notificationBox.getNotificationWithValue (RETRY_NOTIFICATION_ID);
            if (notification != null) {
                notification.Close ();
            }
        }

        /// <summary>
        /// Replaces any current prompt with one whose button resends the same request, which can
        /// prompt again if it fails.
        /// </summary>
        void askToRetry (String msg, String pathAndQueryString, ResponseCallback callback) {
            var notification = _bho._notificationBox.getNotificationWithValue (RETRY_NOTIFICATION_ID);
            if (notification != null) {
                notification.Close ();
            }

            var btnRetry = new Button ();
            btnRetry.Text = "Retry";
            btnRetry.Click += delegate(object sender, EventArgs e) {
                sendCommand(pathAndQueryString, callback, shouldAskToRetry:true);
            };
    
            appendNotification (msg, RETRY_NOTIFICATION_ID, btnRetry, 0);
        }

        void sendGeneratePasswordCommand (IHTMLDocument2 doc) {
            // The page address is percent-escaped so it stays a single query parameter.
            var pathAndQueryString = "gen?url=" + Uri.EscapeDataString(doc.url);
            sendCommand(pathAndQueryString, delegate(Response response) {
                if (response == null || response.password == null) {
                    return;
                }

                var window = getTopWindow ();
                if (window != null) {
                    Content.autofillGeneratedPassword (response.password, window);
                }
            }, shouldAskToRetry:true);
        }

        void appendNotification (String msg, String id, Button actionButton, int persistence) {
            var actionButtons = new Button[] { actionButton };
            _bho._notificationBox.appendNotification (msg, id, actionButtons, persistence);
        }

        /// <summary>
        /// Location of the ignore-list text file under the user's roaming application data folder.
        /// </summary>
        String getSiteIgnoreListStorageFilePath () {
            return Path.Combine (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"B-Folders4\IgnoreURLList.txt");
        }

        void sendQueryCommand (IHTMLDocument2 doc) {
            var pathAndQueryString = "query?url=" + Uri.EscapeDataString(doc.url);
            sendCommand(pathAndQueryString, delegate(Response response) {
                if (response == null || response.login == null) {
                    return;
                }
                var window = getTopWindow ();
                if (window != null) {
                    Content.autofillLogin (response.login, window);
                }
            }, shouldAskToRetry:true);
        }

        // Called from pseudo event sink (BFoldersMBHO.setupWindow). Called on doc window onsubmit
        internal void handleFormSubmit (IHTMLFormElement form) {
            var login = Content.captureLogin (form);
            if (login == null) {
                return;
            }
            handleLoginCaptured (login);
        }

        // Being called on form submit (Ctrl+Enter shortcut), or double ENTER on edit for multiple times
        internal void handleLoginCaptured (Login login)  {
            sendSaveCommand (login);
        }

        /// <summary>
        /// Maps the form kind to the strings the service expects; any other value gives null, and
        /// the formkind parameter is then left out.
        /// </summary>
        String getFormKindForTransport (FormKind fk) {
            switch (fk) {
            case FormKind.LOGIN:
                return "login";
            case FormKind.SIGN_UP:
                return "signUp";
            case FormKind.PASSWORD_CHANGE:
                return "passwordChange";
            default:
                return null;
            }
        }

        

        void sendSaveCommand(Login login) {
            var queryString = "url=" + Uri.EscapeDataString(login.url);
            if (login.username != null) {
                queryString += "&username=" + Uri.EscapeDataString(login.username);
            }
            if (login.password != null) {
                queryString += "&password=" + Uri.EscapeDataString(login.password);
            }

            var formKindForTransport = getFormKindForTransport(login.formKind);
            if (formKindForTransport != null) {
                queryString += "&formkind=" + Uri.EscapeDataString(formKindForTransport);
            }

            var cmd = "save?" + queryString;

            sendCommand(cmd, delegate(Response response) {
            }, shouldAskToRetry:false);
        }

        /// <summary>
        /// Returns null when there is no browser or the current document is not an HTML document.
        /// </summary>
        private IHTMLWindow2 getTopWindow ()  {
            var webBrowser2 = _bho._webBrowser2;
            if (webBrowser2 == null)
                return null;

            var doc = webBrowser2.Document as IHTMLDocument2;
            if (doc == null)
                return null;

            return doc.parentWindow;
        }

        internal void handleLoginHotkey ()  {
            var window = getTopWindow ();
            if (window != null) {
                sendQueryCommand (window.document);
            }
        }

        internal void handleGeneratePasswordHotkey ()  {
            var window = getTopWindow ();
            if (window != null) {
                sendGeneratePasswordCommand (window.document);
            }
        }

        /// <summary>
        /// Reply shape that LitJson fills from the service's JSON. status selects the branch in
        /// sendCommand, login serves query replies and password serves gen replies.
        /// </summary>
        class Response {
            public String status { get; set; }
            public Login login { get; set; }
            public String password;
            public Boolean result;
        }

        /// <summary>
        /// Receives the parsed reply, or null when the service answered with an HTTP error status.
        /// </summary>
        delegate void ResponseCallback (Response response);
    }
}
