/*
 * Tests Content's page work on pages read from HTML files: filling a login into a page or into a
 * frame, filling a generated password, and capturing a login from a form. Each page is written
 * into its own temporary folder and loaded through PageWindow at URL. The checks read back the
 * first form's inputs and attributes.
 */
using System;
using System.IO;
using System.Linq;
using BFoldersIEExt;
using mshtml;
using Xunit;

// Tests that use the port or windows run one at a time
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace BFolders.Tests
{
    public class ContentTests
    {
        internal const String URL = "https://example.com/login";
        internal const String LOGIN_FORM = "<form><input type=text name=user><input type=password name=pass></form>";

        // Writes the page, and the frame that it names as frame.html, into a new folder
        internal static String pageFile (String html, String frameHtml = null) {
            // A random folder per call keeps the pages and frame.html files of different tests
            // apart; nothing deletes it.
            var dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ())).FullName;
            File.WriteAllText (Path.Combine (dir, "page.html"), html);
            if (frameHtml != null) {
                File.WriteAllText (Path.Combine (dir, "frame.html"), frameHtml);
            }
            return Path.Combine (dir, "page.html");
        }

        internal static PageForm form (IHTMLWindow2 win) {
            // Gives the window's first form, and throws when the page has none.
            return (PageForm)((PageList)win.document.forms) [0];
        }

        static PageWindow page (String html) {
            return new PageWindow (URL, pageFile (html));
        }

        static Login login (String loginAid = "") {
            return new Login { username = "bob", password = "pw", loginAid = loginAid };
        }

        [Fact]
        public void loginFillsAndFlagsFields () {
            var win = page (LOGIN_FORM);
            Content.autofillLogin (login (), win);
            var fields = form (win).elements;
            Assert.Equal (new[] { "bob", "pw" }, fields.Select (f => f.value));
            // Every filled input is flagged with AUTOFILL_FLAG_ATTR set to "true", and with an
            // empty loginAid the form is not sent.
            Assert.All (fields, f => Assert.Equal ("true", f.getAttribute (Content.AUTOFILL_FLAG_ATTR, 0)));
            Assert.False (form (win).wasSent);
        }

        [Fact]
        public void typedFieldIsLeftAloneUnlessFlagged () {
            var win = page ("<form><input name=user value=alice><input type=password name=pass value=old></form>");
            // Only the flagged password is replaced, old becoming pw, while the typed user alice
            // stays.
            form (win).elements [1].setAttribute (Content.AUTOFILL_FLAG_ATTR, "true", 0);
            Content.autofillLogin (login (), win);
            Assert.Equal (new[] { "alice", "pw" }, form (win).elements.Select (f => f.value));
        }

        [Fact]
        public void formIsSentWhenLoginAidIsS () {
            var win = page (LOGIN_FORM);
            Content.autofillLogin (login ("S"), win);
            Assert.True (form (win).wasSent);
        }

        [Fact]
        public void loginIsFoundInFrame () {
            var win = new PageWindow (URL, pageFile ("<p>top</p><iframe src=\"frame.html\"></iframe>", LOGIN_FORM));
            Content.autofillLogin (login (), win);
            object idx = 0;
            var frame = (IHTMLWindow2)win.frames.item (ref idx);
            Assert.Equal ("https://example.com/frame.html", frame.document.url);
            Assert.Equal ("pw", form (frame).elements [1].value);
        }

        // filled: for each password field, whether the generated password goes into it
        [Theory]
        [InlineData ("1")]
        [InlineData ("11")]
        [InlineData ("011")]
        public void generatedPasswordFillsPasswordFields (String filled) {
            // Builds one plain input, then one password input per character of filled. For
            // example, "011" expects "", "", "gen", "gen", leaving the first of three password
            // fields empty.
            var win = page ("<form><input name=user>" + String.Concat (filled.Select (c => "<input type=password>")) + "</form>");
            Content.autofillGeneratedPassword ("gen", win);
            Assert.Equal (new[] { "" }.Concat (filled.Select (c => c == '1' ? "gen" : "")), form (win).elements.Select (f => f.value));
        }

        [Theory]
        [InlineData ("pw", "LOGIN", "pw")]
        [InlineData ("pw pw", "SIGN_UP", "pw")]
        [InlineData ("old new new", "PASSWORD_CHANGE", "new")]
        public void captureLoginTellsFormKind (String passwords, String formKind, String password) {
            // The username comes from the type=email input. For example, "old new new" gives three
            // password inputs, read as a password change whose password is new.
            var win = page ("<form><input type=email name=user value=bob>"
                + String.Concat (passwords.Split (' ').Select (p => "<input type=password value=" + p + ">")) + "</form>");
            var captured = Content.captureLogin (form (win));
            Assert.Equal (formKind, captured.formKind.ToString ());
            // The captured url is the document's URL.
            Assert.Equal (new[] { URL, "bob", password }, new[] { captured.url, captured.username, captured.password });
        }

        [Fact]
        public void captureLoginIgnoresAutofilledOrEmptyForms () {
            var win = page (LOGIN_FORM);
            // A form with empty fields gives null, and so does one whose values came from
            // autofill.
            Assert.Null (Content.captureLogin (form (win)));
            Content.autofillLogin (login (), win);
            Assert.Null (Content.captureLogin (form (win)));
        }
    }
}
