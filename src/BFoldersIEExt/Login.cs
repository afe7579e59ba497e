/*
 * Plain data for one login: page URL, username, password, loginAid and the kind of form it came
 * from.
 */
using System;

namespace BFoldersIEExt
{
    enum FormKind {
        LOGIN,
        SIGN_UP,
        PASSWORD_CHANGE
    }

    class Login
    {
        public String url { get; set; }
        public String username { get; set; }
        public String password { get; set; }
        public String loginAid { get; set; }
        public FormKind formKind { get; set; }
    }
}
