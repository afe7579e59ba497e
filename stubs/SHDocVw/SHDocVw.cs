// Stand-in for Interop.SHDocVw.dll, the interop assembly of Internet Explorer's browser, which
// comes with Windows and no registry serves: the members that the extension calls, under the
// names of that interop, and PageBrowser, a stand-in browser that loads a page from an HTML file.
using System;
using mshtml;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler (object pDisp, ref object URL);

    public interface DWebBrowserEvents2_Event {
        event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
    }

    public interface WebBrowser : DWebBrowserEvents2_Event {
        object Document { get; }
    }

    public class PageBrowser : WebBrowser {
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public object Document { get; private set; }

        // Loads the HTML file as the page of that URL, then raises DocumentComplete for it
        public PageWindow load (String url, String htmlPath) {
            var window = new PageWindow (url, htmlPath);
            Document = window.document;
            object URL = url;
            if (DocumentComplete != null) {
                DocumentComplete (this, ref URL);
            }
            return window;
        }
    }
}
