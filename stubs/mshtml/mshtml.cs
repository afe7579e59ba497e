// Stand-in for Microsoft.mshtml.dll, the interop assembly of Internet Explorer's page engine,
// which comes with Windows and no registry serves: only the members that the extension calls,
// under the names and signatures of that interop.
using System;
using System.Collections;

namespace mshtml
{
    public interface IHTMLWindow2 {
        IHTMLDocument2 document { get; }
        FramesCollection frames { get; }
    }

    public interface FramesCollection {
        int length { get; }
        object item (ref object pvarIndex);
    }

    public interface IHTMLDocument2 {
        String url { get; }
        IHTMLElementCollection forms { get; }
        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLElementCollection : IEnumerable {
    }

    public interface IHTMLFormElement {
        int length { get; }
        object item (object name, object index);
        void submit ();
    }

    public interface IHTMLInputElement {
        String type { get; }
        String value { get; set; }
    }

    public interface IHTMLElement {
        object document { get; }
        void setAttribute (String strAttributeName, object AttributeValue, int lFlags);
        object getAttribute (String strAttributeName, int lFlags);
    }

    public interface IHTMLEventObj {
        bool ctrlKey { get; }
        bool shiftKey { get; }
        int keyCode { get; }
    }

    public delegate void HTMLDocumentEvents2_onkeydownEventHandler (IHTMLEventObj pEvtObj);

    public interface HTMLDocumentEvents2_Event {
        event HTMLDocumentEvents2_onkeydownEventHandler onkeydown;
    }

    public delegate bool HTMLFormElementEvents2_onsubmitEventHandler (IHTMLEventObj pEvtObj);

    public interface HTMLFormElementEvents2_Event {
        event HTMLFormElementEvents2_onsubmitEventHandler onsubmit;
    }
}
