// Stand-in for the desktop password manager that the extension asks on http://127.0.0.1:8125/:
// a store of logins in memory, first read from the JSON file given, locked and unlocked by typing
// lock or unlock on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LitJson;

namespace DesktopApp
{
    public class Login {
        public String url;
        public String username;
        public String password;
        public String loginAid;
    }

    public class Response {
        public String status = "OK";
        public Login login;
        public String password;
        public bool result;
    }

    class Program
    {
        static readonly List<Login> _logins = new List<Login> ();
        static bool _locked;

        static void Main (String[] args) {
            if (args.Length > 0) {
                _logins.AddRange (JsonMapper.ToObject<Login[]> (File.ReadAllText (args [0])));
            }
            var listener = new HttpListener ();
            listener.Prefixes.Add ("http://127.0.0.1:8125/");
            listener.Start ();
            Console.WriteLine ("Listening on http://127.0.0.1:8125/ with {0} logins; type lock or unlock", _logins.Count);
            new Thread (readConsole) { IsBackground = true }.Start ();
            while (true) {
                var context = listener.GetContext ();
                lock (_logins) {
                    answer (context);
                }
            }
        }

        static void readConsole () {
            String line;
            while ((line = Console.ReadLine ()) != null) {
                if (line == "lock" || line == "unlock") {
                    lock (_logins) {
                        _locked = line == "lock";
                    }
                    Console.WriteLine (_locked ? "Locked" : "Unlocked");
                }
            }
        }

        static String host (String url) {
            return new Uri (url).Host;
        }

        static void answer (HttpListenerContext context) {
            var query = context.Request.QueryString;
            var response = new Response ();
            if (_locked) {
                response.status = "E_NOT_LOGGED_IN";
            } else switch (context.Request.Url.AbsolutePath) {
            case "/query":
                response.login = _logins.Find (l => host (l.url) == host (query ["url"]));
                break;
            case "/gen":
                response.password = generatePassword ();
                break;
            case "/save":
                var login = new Login { url = query ["url"], username = query ["username"], password = query ["password"] };
                _logins.RemoveAll (l => host (l.url) == host (login.url) && l.username == login.username);
                _logins.Add (login);
                Console.WriteLine ("Saved {0} for {1} ({2})", login.username, host (login.url), query ["formkind"]);
                response.result = true;
                break;
            default:
                context.Response.StatusCode = 404;
                context.Response.Close ();
                return;
            }
            var bytes = Encoding.UTF8.GetBytes (JsonMapper.ToJson (response));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write (bytes, 0, bytes.Length);
            context.Response.Close ();
        }

        static String generatePassword () {
            const String CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte [16];
            using (var rng = RandomNumberGenerator.Create ()) {
                rng.GetBytes (bytes);
            }
            var password = new StringBuilder ();
            foreach (var b in bytes) {
                password.Append (CHARS [b % CHARS.Length]);
            }
            return password.ToString ();
        }
    }
}
