// Stand-in for Internet Explorer, doing the host's part and no more: it loads the Browser Helper
// Object from its code base, hands it the stand-in browser through IObjectWithSite.SetSite and
// loads the page; its window shows the forms of the page and of its frames, raises each key
// pressed as onkeydown, and writes the extension's fills and each form sent to standard output.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using mshtml;
using SHDocVw;

namespace IEHost
{
    class Program
    {
        [STAThread]
        static int Main (String[] args) {
            if (args.Length != 3) {
                Console.Error.WriteLine ("usage: mono IEHost.exe <path to BFoldersIEExt.dll> <URL> <page.html>");
                return 1;
            }
            var bhoType = Assembly.LoadFrom (args [0]).GetExportedTypes ().First (t => t.GetInterface ("IObjectWithSite") != null);
            var browser = new PageBrowser ();
            bhoType.GetInterface ("IObjectWithSite").GetMethod ("SetSite").Invoke (Activator.CreateInstance (bhoType), new object[] { browser });
            Application.Run (new HostWindow (args [1], browser.load (args [1], args [2])));
            return 0;
        }
    }

    class HostWindow : Form
    {
        readonly FlowLayoutPanel _panel = new FlowLayoutPanel ();
        readonly PageDocument _topDocument;

        public HostWindow (String url, PageWindow win) {
            Text = url;
            Width = 360;
            Height = 480;
            KeyPreview = true;
            _topDocument = (PageDocument)win.document;
            _panel.Dock = DockStyle.Fill;
            _panel.FlowDirection = FlowDirection.TopDown;
            _panel.WrapContents = false;
            _panel.AutoScroll = true;
            Controls.Add (_panel);
            addWindow (win);
        }

        // Each form of the window and of its frames: its inputs as labelled text boxes, and Submit
        void addWindow (IHTMLWindow2 win) {
            var doc = (PageDocument)win.document;
            foreach (PageForm form in doc.forms) {
                _panel.Controls.Add (new Label { Text = "Form of " + doc.url, AutoSize = true });
                foreach (var input in form.elements) {
                    var box = new TextBox { Text = input.value, Width = 300, Tag = doc };
                    box.TextChanged += delegate {
                        input.value = box.Text;
                    };
                    input.valueChanged += delegate {
                        if (input.value != box.Text) {
                            Console.WriteLine ("Filled {0}: {1}", input.name, input.value);
                            box.Text = input.value;
                        }
                    };
                    _panel.Controls.Add (new Label { Text = input.name + " (" + input.type + ")", AutoSize = true });
                    _panel.Controls.Add (box);
                }
                var submit = new Button { Text = "Submit", Tag = doc };
                submit.Click += delegate {
                    form.raiseSubmit ();
                };
                form.sent += delegate {
                    Console.WriteLine ("Sent form of {0}: {1}", doc.url, String.Join ("&", form.elements.Select (e => e.name + "=" + e.value)));
                };
                _panel.Controls.Add (submit);
            }

            var frames = win.frames;
            for (var i = 0; i < frames.length; ++i) {
                object idx = i;
                addWindow ((IHTMLWindow2)frames.item (ref idx));
            }
        }

        // A key goes to the document of the box that has the focus, else to the top document
        protected override void OnKeyDown (KeyEventArgs e) {
            var doc = (ActiveControl != null ? ActiveControl.Tag as PageDocument : null) ?? _topDocument;
            doc.raiseKeyDown (e.Control, e.Shift, (int)e.KeyCode);
            base.OnKeyDown (e);
        }
    }
}
