// Plain stand-in for Internet Explorer's page engine: a page read from an HTML file, with its
// <form>, </form>, <input type name value> in order and <iframe src> (a child window read from
// the file named by src, beside the page). The document raises onkeydown and the form onsubmit
// for whoever plays the user; an input tells of each change of its value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace mshtml
{
    public class PageWindow : IHTMLWindow2 {
        readonly PageDocument _document;
        readonly PageList _frames = new PageList ();

        public PageWindow (String url, String htmlPath) {
            _document = new PageDocument (url, this);
            PageForm form = null;
            // Tags are matched by a regex, not parsed, so tags inside comments and scripts are
            // read as markup, unlike in Internet Explorer's parser.
            foreach (Match tag in Regex.Matches (File.ReadAllText (htmlPath), @"<(/?\w+)([^>]*)>")) {
                var attrs = new Dictionary<String, String> ();
                foreach (Match a in Regex.Matches (tag.Groups [2].Value, @"(\w+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))")) {
                    attrs [a.Groups [1].Value.ToLower ()] = a.Groups [2].Value + a.Groups [3].Value + a.Groups [4].Value;
                }
                switch (tag.Groups [1].Value.ToLower ()) {
                case "form":
                    form = new PageForm (_document);
                    _document.formList.Add (form);
                    break;
                case "/form":
                    form = null;
                    break;
                case "input":
                    if (form != null) {
                        form.elements.Add (new PageInput (_document, attrs));
                    }
                    break;
                case "iframe":
                    // An iframe with no src throws KeyNotFoundException here, whereas Internet
                    // Explorer gives it an empty frame.
                    var src = attrs ["src"];
                    _frames.Add (new PageWindow (new Uri (new Uri (url), src).ToString (), Path.Combine (Path.GetDirectoryName (htmlPath), src)));
                    break;
                }
            }
        }

        public IHTMLDocument2 document { get { return _document; } }
        public FramesCollection frames { get { return _frames; } }
    }

    // The frames of a window, and the forms of a document
    public class PageList : List<object>, FramesCollection, IHTMLElementCollection {
        public int length { get { return Count; } }

        /// <summary>
        /// Only a numeric index works here; Internet Explorer's frames collection also accepts a
        /// frame's name.
        /// </summary>
        public object item (ref object pvarIndex) {
            return this [(int)pvarIndex];
        }
    }

    public class PageDocument : IHTMLDocument2, HTMLDocumentEvents2_Event {
        readonly String _url;
        readonly IHTMLWindow2 _window;
        internal readonly PageList formList = new PageList ();

        public event HTMLDocumentEvents2_onkeydownEventHandler onkeydown;

        public PageDocument (String url, IHTMLWindow2 window) {
            _url = url;
            _window = window;
        }

        public String url { get { return _url; } }
        public IHTMLElementCollection forms { get { return formList; } }
        public IHTMLWindow2 parentWindow { get { return _window; } }

        public void raiseKeyDown (bool ctrlKey, bool shiftKey, int keyCode) {
            if (onkeydown != null) {
                onkeydown (new PageEvent (ctrlKey, shiftKey, keyCode));
            }
        }
    }

    public class PageElement : IHTMLElement {
        readonly Dictionary<String, object> _attributes = new Dictionary<String, object> ();
        readonly PageDocument _document;

        public PageElement (PageDocument document) {
            _document = document;
        }

        public object document { get { return _document; } }

        public void setAttribute (String strAttributeName, object AttributeValue, int lFlags) {
            _attributes [strAttributeName] = AttributeValue;
        }

        public object getAttribute (String strAttributeName, int lFlags) {
            object value;
            return _attributes.TryGetValue (strAttributeName, out value) ? value : null;
        }
    }

    public class PageForm : PageElement, IHTMLFormElement, HTMLFormElementEvents2_Event {
        public readonly List<PageInput> elements = new List<PageInput> ();
        public bool wasSent { get; private set; }

        public event HTMLFormElementEvents2_onsubmitEventHandler onsubmit;
        public event EventHandler sent;

        public PageForm (PageDocument document) : base (document) {
        }

        public int length { get { return elements.Count; } }

        public object item (object name, object index) {
            return elements [(int)name];
        }

        /// <summary>
        /// Only flags the form and raises sent; Internet Explorer would send it to its action URL
        /// and navigate.
        /// </summary>
        public void submit () {
            wasSent = true;
            if (sent != null) {
                sent (this, EventArgs.Empty);
            }
        }

        // Runs the onsubmit handlers, and sends the form unless one of them returns false
        public void raiseSubmit () {
            var send = true;
            if (onsubmit != null) {
                foreach (HTMLFormElementEvents2_onsubmitEventHandler handler in onsubmit.GetInvocationList ()) {
                    send &= handler (new PageEvent (false, false, 0));
                }
            }
            if (send) {
                submit ();
            }
        }
    }

    public class PageInput : PageElement, IHTMLInputElement {
        public readonly String name;
        readonly String _type;
        String _value;

        public event EventHandler valueChanged;

        public PageInput (PageDocument document, Dictionary<String, String> attrs) : base (document) {
            attrs.TryGetValue ("name", out name);
            _type = attrs.ContainsKey ("type") ? attrs ["type"].ToLower () : "text";
            _value = attrs.ContainsKey ("value") ? attrs ["value"] : "";
        }

        public String type { get { return _type; } }

        public String value {
            get { return _value; }
            set {
                _value = value;
                if (valueChanged != null) {
                    valueChanged (this, EventArgs.Empty);
                }
            }
        }
    }

    public class PageEvent : IHTMLEventObj {
        public PageEvent (bool ctrlKey, bool shiftKey, int keyCode) {
            this.ctrlKey = ctrlKey;
            this.shiftKey = shiftKey;
            this.keyCode = keyCode;
        }

        public bool ctrlKey { get; private set; }
        public bool shiftKey { get; private set; }
        public int keyCode { get; private set; }
    }
}
