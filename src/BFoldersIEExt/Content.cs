/*
 * Fills saved logins and generated passwords into page forms, and captures credentials when a form
 * is submitted, all through the MSHTML DOM. The public fill methods handle a window's document
 * first and then recurse into each frame. getPasswordFields finds the one to three password inputs
 * in a form. The username is the nearest text-like input before the first of them. Filled fields
 * get AUTOFILL_FLAG_ATTR, which lets later fills overwrite them and makes captureLogin drop login
 * submissions that still carry it.
 */
using System;
using mshtml;
using System.Collections.Generic;

namespace BFoldersIEExt
{
    class Content
    {
        /// <summary>
        /// Input type values that make an input a username candidate when scanning backwards from
        /// the first password field.
        /// </summary>
        static readonly String[] USERNAME_FIELD_TYPES = { "text", "email", "url", "tel", "number" };

        /// <summary>
        /// Marker attribute that autofillLogin sets on each field it fills; hasAttribute checks it
        /// to tell filled values from typed ones.
        /// </summary>
        public static readonly String AUTOFILL_FLAG_ATTR = "bf_isautofilled";

        /// <summary>
        /// Searches depth-first over this window and then its frames, and returns true as soon as
        /// any document reports a submit, so later frames are left untouched. When nothing is
        /// submitted, every reachable document is filled and the result is false.
        /// </summary>
        public static bool autofillLogin (Login login, IHTMLWindow2 win) {
            // Reading a document from another origin can throw UnauthorizedAccessException; that
            // document is skipped, but its child frames are still tried.
            try {
                var matched = autofillLoginInDocument (login, win.document);
                if (matched) {
                    return true;
                }
            } catch (UnauthorizedAccessException) {
            }

            var frames = win.frames;
            for (var i = 0; i < frames.length; ++i) {
                // frames.item takes its index by ref as an object, so the int is boxed into a
                // local first.
                object idx = i;
                var frameWin = frames.item (ref idx) as IHTMLWindow2;
                if (frameWin != null) {
                    var matched = autofillLogin (login, frameWin);
                    if (matched) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs a password input with its position in the form's elements, so callers can scan
        /// backwards from that position for a username field.
        /// </summary>
        class PasswordField {
            public int index;
            public IHTMLInputElement element;

            public PasswordField (IHTMLInputElement e, int i) {
                element = e;
                index = i;
            }
        }

        /// <summary>
        /// Returns true only after submitting a form. Otherwise each form is filled in turn and the
        /// loop goes on.
        /// </summary>
        static bool autofillLoginInDocument (Login login, IHTMLDocument2 doc) {
            var formsEnumerator = doc.forms.GetEnumerator ();
            while (formsEnumerator.MoveNext ()) {
                var form = formsEnumerator.Current as IHTMLFormElement;
                if (form != null) {
                    var fields = getFieldsForAutofill (form);
                    var usernameField = fields[0];
                    var passwordField = fields[1];
                    if (passwordField != null) {
                        // Writes only into an empty field or one this code filled before, so a
                        // value the user typed is kept. Example: a field holding "abc" without the
                        // flag stays "abc".
                        if (!hasValue (passwordField) || hasAttribute ((IHTMLElement)passwordField, AUTOFILL_FLAG_ATTR)) {
                            passwordField.value = login.password;
                            ((IHTMLElement)passwordField).setAttribute (AUTOFILL_FLAG_ATTR, "true", 0);
                        }

                        // The username is filled only in a form that has a password field, under
                        // the same empty-or-flagged rule.
                        if (usernameField != null) {
                            if (!hasValue (usernameField) || hasAttribute((IHTMLElement)usernameField, AUTOFILL_FLAG_ATTR)) {
                                usernameField.value = login.username;
                                ((IHTMLElement)usernameField).setAttribute (AUTOFILL_FLAG_ATTR, "true", 0);
                            }
                        }

                        // Submission and the early return happen only for this loginAid value;
                        // otherwise the next form is processed.
                        if (login.loginAid == "S") {
                            form.submit ();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static void autofillGeneratedPassword (String password, IHTMLWindow2 win) {
            try {
                autofillGeneratedPasswordInDocument (password, win.document);
            } catch (UnauthorizedAccessException) {
            }

            var frames = win.frames;
            for (var i = 0; i < frames.length; ++i) {
                object idx = i;
                var frameWin = frames.item (ref idx) as IHTMLWindow2;
                if (frameWin != null) {
                    autofillGeneratedPassword (password, frameWin);
                }
            }
        }

        /// <summary>
        /// Picks which password fields get the generated value from how many there are. Forms with
        /// zero or more than three password inputs get null back and are skipped.
        /// </summary>
        static void autofillGeneratedPasswordInDocument (String password, IHTMLDocument2 doc) {
            var formsEnumerator = doc.forms.GetEnumerator ();
            while (formsEnumerator.MoveNext ()) {
                var form = formsEnumerator.Current as IHTMLFormElement;
                if (form != null) {
                    var passwordFields = getPasswordFields (form, skipEmptyFields:false);
                    if (passwordFields != null) {
                        if (passwordFields.Count == 1) {
                            passwordFields [0].element.value = password;
                        } else if (passwordFields.Count == 2) {
                            passwordFields [0].element.value = password;
                            passwordFields [1].element.value = password;
                        } else if (passwordFields.Count == 3) {
                            passwordFields [1].element.value = password;
                            passwordFields [2].element.value = password;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a two-element array: username, then password. Both are null when the form has no
        /// usable password fields. Empty password inputs count here, unlike in captureLogin.
        /// Example: elements hidden(0), text(1), password(2) give index 2; the scan checks index 1
        /// and picks the text input.
        /// </summary>
        public static IHTMLInputElement[] getFieldsForAutofill (IHTMLFormElement form) {

            IHTMLInputElement userInput = null; 
            var passwordFields = getPasswordFields (form, skipEmptyFields:false);

            if (passwordFields == null) {
                return new IHTMLInputElement[2];
            }

            var passwordFieldIdx = passwordFields [0].index;
            // Walks backwards from just before the first password field, so the closest qualifying
            // input wins.
            for (var j = passwordFieldIdx - 1; j >= 0; --j ) {
                var input = form.item(j, null) as IHTMLInputElement;
                if (input != null && Array.IndexOf(USERNAME_FIELD_TYPES, input.type) >= 0) {
                    userInput = input;
                    break;
                }
            }

            return new IHTMLInputElement [] { userInput, passwordFields [0].element };
        }

        /// <summary>
        /// Returns null when there is no non-empty password field, when there are more than three,
        /// or when a login form still carries the autofill flag. The form kind is guessed from how
        /// the password values compare.
        /// </summary>
        public static Login captureLogin (IHTMLFormElement form) {

            var passwordFields = getPasswordFields (form, skipEmptyFields:true);

            if (passwordFields == null) {
                return null;
            }

            var doc = (IHTMLDocument2)((IHTMLElement)form).document;

            var login = new Login ();
            login.url = doc.url;

            IHTMLInputElement userInput = null; 
            // The scan starts from the first non-empty password field, which can differ from
            // getFieldsForAutofill's start when an earlier password input is empty.
            var passwordFieldIdx = passwordFields [0].index;
            for (var j = passwordFieldIdx - 1; j >= 0; --j ) {
                var input = form.item(j, null) as IHTMLInputElement;
                if (input != null && Array.IndexOf(USERNAME_FIELD_TYPES, input.type) >= 0) {
                    userInput = input;
                    break;
                }
            }

            if (userInput != null) {
                login.username = userInput.value;
            }

            FormKind formKind;
            IHTMLInputElement passwordInput;
            // Example: values "old", "new", "new" take the p1 != p2 && p2 == p3 branch, giving
            // PASSWORD_CHANGE with the second field's value.
            if (passwordFields.Count == 3) {
                var p1 = passwordFields [0].element.value;
                var p2 = passwordFields [1].element.value;
                var p3 = passwordFields [2].element.value;
                if (p1 == p2 && p2 == p3) {
                    // so all form fields have the same value
                    // possibility: they are typing the current password
                    passwordInput = passwordFields [0].element;
                    formKind = FormKind.LOGIN;
                } else if (p1 != p2 && p2 == p3) {
                    formKind = FormKind.PASSWORD_CHANGE;
                    passwordInput = passwordFields [1].element;
                } else if (p1 == p2 && p2 != p3) {
                    formKind = FormKind.PASSWORD_CHANGE;
                    passwordInput = passwordFields [0].element;
                } else if (p1 == p3 && p2 != p1) {
                    // this probably imposible
                    formKind = FormKind.PASSWORD_CHANGE;
                    passwordInput = passwordFields [0].element;
                } else { // p1 != p2 != p3, we have no choice
                    // this could potentially cause problem if there are two identical passwords among all three new passwords
                    formKind = FormKind.PASSWORD_CHANGE;
                    passwordInput = passwordFields [0].element;
                }
            } else if (passwordFields.Count == 2) {
                var p1 = passwordFields [0].element.value;
                var p2 = passwordFields [1].element.value;
                // Two equal values are read as a password plus its confirmation.
                if (p1 == p2) {
                    formKind = FormKind.SIGN_UP;
                    passwordInput = passwordFields [0].element;
                } else {
                    // shouldn't happen, but let this be the case
                    formKind = FormKind.PASSWORD_CHANGE;
                    passwordInput = passwordFields [1].element;
                }
            } else { 
                formKind = FormKind.LOGIN;
                // getPasswordFields returns null for zero or more than three entries, so one is
                // the only count that can reach this branch.
                System.Diagnostics.Debug.Assert(passwordFields.Count == 1);
                passwordInput = passwordFields [0].element;
            }
            login.password = passwordInput.value;
            login.formKind = formKind;

            // A login whose username or password field still carries the flag was filled by this
            // code, so nothing is returned for saving.
            if (formKind == FormKind.LOGIN) {
                if (userInput != null && hasAttribute ((IHTMLElement)userInput, AUTOFILL_FLAG_ATTR)) {
                    return null;
                }
                if (passwordInput != null && hasAttribute ((IHTMLElement)passwordInput, AUTOFILL_FLAG_ATTR)) {
                    return null;
                }
            }

            return login;
        }

        /// <summary>
        /// getAttribute can yield null or DBNull for a missing attribute; both count as absent.
        /// </summary>
        internal static bool hasAttribute (IHTMLElement e, String attrName) {
            var val = e.getAttribute (attrName, 0);
            return val != null && !(val is DBNull);
        }

        static bool hasValue (IHTMLInputElement e) {
            return e.value != null && e.value.Length > 0;
        }

        /// <summary>
        /// Returns null rather than a list when no fields are found or more than three, so callers
        /// need only a null check before reading entry 0.
        /// </summary>
        static List<PasswordField> getPasswordFields (IHTMLFormElement form, Boolean skipEmptyFields) {
            var ret = new List<PasswordField>();
            for (var i = 0; i < form.length; ++i) {
                var input = form.item(i, null) as IHTMLInputElement;
                if (input != null && input.type == "password") {
                    if (!skipEmptyFields || hasValue (input))
                        ret.Add (new PasswordField (input, i));
                }
            }
            if (ret.Count == 0 || ret.Count > 3)
                return null;
            else
                return ret;
        }
    }
}
