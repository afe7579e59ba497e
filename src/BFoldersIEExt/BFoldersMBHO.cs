/*
 * Runs in each Internet Explorer window. When the top-level page finishes loading, it ages the
 * open notifications, then hooks keydown and form submits on the page and on every frame it can
 * reach. It passes Ctrl+Shift+L, Ctrl+Shift+G and each submit to a Controller. SetSite with a
 * browser builds the notification box and the controller and subscribes to DocumentComplete, and
 * SetSite with null undoes this.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using mshtml;
using SHDocVw;

namespace BFoldersIEExt
{
    /// <summary>
    /// Declared here with the GUID of the Windows interface. PreserveSig makes each method return
    /// its HRESULT as an int instead of turning failures into exceptions.
    /// </summary>
    [ComVisible(true)]
    [ComImport]
    [Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        [PreserveSig]
        int SetSite ([MarshalAs(UnmanagedType.IUnknown)] object site);
        [PreserveSig]
        int GetSite (ref Guid guid, out IntPtr ppvSite);
    }

    // The Browser Helper Object that Internet Explorer creates for each browser window
    [ComVisible(true)]
    [Guid("92a60a4c-e3d5-4860-9081-a7292b475379")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BFoldersMBHO : IObjectWithSite
    {
        const String BHO_REGISTRY_KEY_NAME = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

        internal WebBrowser _webBrowser2;
        internal NotificationBox _notificationBox;
        Controller _controller;

        public int SetSite (object site) {
            if (site != null) {
                _webBrowser2 = (WebBrowser)site;
                _notificationBox = new NotificationBox ();
                _controller = new Controller (this);
                _webBrowser2.DocumentComplete += onDocumentComplete;
            } else if (_webBrowser2 != null) {
                _webBrowser2.DocumentComplete -= onDocumentComplete;
                _webBrowser2 = null;
                _notificationBox = null;
                _controller = null;
            }
            return 0;
        }

        /// <summary>
        /// QueryInterface adds the reference that goes to the caller, while the one taken by
        /// GetIUnknownForObject is released. The HRESULT of QueryInterface, such as E_NOINTERFACE,
        /// is passed back.
        /// </summary>
        public int GetSite (ref Guid guid, out IntPtr ppvSite) {
            var punk = Marshal.GetIUnknownForObject (_webBrowser2);
            var hr = Marshal.QueryInterface (punk, ref guid, out ppvSite);
            Marshal.Release (punk);
            return hr;
        }

        void onDocumentComplete (object pDisp, ref object URL) {
            // Frames raise DocumentComplete too, each with its own browser as pDisp. Only the
            // top-level one passes this check, so notifications age once per page, and frames are
            // hooked through the recursion in setupWindow.
            if (pDisp != _webBrowser2) {
                return;
            }
            _notificationBox.onPageLoad ();
            var doc = _webBrowser2.Document as IHTMLDocument2;
            if (doc != null) {
                setupWindow (doc.parentWindow);
            }
        }

        // The pseudo event sink: hooks the hotkeys and the submit of every form, frames included
        void setupWindow (IHTMLWindow2 win) {
            // Only the hooking is guarded: a frame from another domain denies access to its
            // document, and its own frames are still walked below.
            try {
                var doc = win.document;
                ((HTMLDocumentEvents2_Event)doc).onkeydown += onKeyDown;
                foreach (IHTMLFormElement form in doc.forms) {
                    ((HTMLFormElementEvents2_Event)form).onsubmit += delegate(IHTMLEventObj e) {
                        _controller.handleFormSubmit (form);
                        // Returning true lets the form be sent after the Controller has seen it.
                        return true;
                    };
                }
            } catch (UnauthorizedAccessException) {
            }

            var frames = win.frames;
            for (var i = 0; i < frames.length; ++i) {
                object idx = i;
                var frameWin = frames.item (ref idx) as IHTMLWindow2;
                if (frameWin != null) {
                    setupWindow (frameWin);
                }
            }
        }

        void onKeyDown (IHTMLEventObj e) {
            // keyCode for a letter is its upper-case code, so 'L' (76) matches Ctrl+Shift+L.
            if (e.ctrlKey && e.shiftKey) {
                if (e.keyCode == 'L') {
                    _controller.handleLoginHotkey ();
                } else if (e.keyCode == 'G') {
                    _controller.handleGeneratePasswordHotkey ();
                }
            }
        }

        /// <summary>
        /// NoExplorer keeps Windows Explorer from loading this object, so only Internet Explorer
        /// does.
        /// </summary>
        [ComRegisterFunction]
        public static void registerBHO (Type type) {
            using (var key = Registry.LocalMachine.CreateSubKey (BHO_REGISTRY_KEY_NAME + @"\" + type.GUID.ToString ("B"))) {
                key.SetValue ("NoExplorer", 1);
            }
        }

        [ComUnregisterFunction]
        public static void unregisterBHO (Type type) {
            // false means a missing key is not an error, so unregistering twice does not throw.
            Registry.LocalMachine.DeleteSubKey (BHO_REGISTRY_KEY_NAME + @"\" + type.GUID.ToString ("B"), false);
        }
    }
}
