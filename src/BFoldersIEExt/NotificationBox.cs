/*
 * Keeps the extension's open notification windows in a list, so they can be found by id and aged
 * by page loads. Each window leaves the list when it closes, whether by the user, a button or
 * onPageLoad. onPageLoad closes those at persistence 0 and decrements the rest, so a notification
 * with persistence 1 closes at the second load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BFoldersIEExt
{
    // The extension's notifications, each a small top-most window
    class NotificationBox
    {
        readonly List<Notification> _notifications = new List<Notification> ();

        public void appendNotification (String msg, String id, Button[] actionButtons, int persistence) {
            var notification = new Notification (msg, id, actionButtons, persistence);
            notification.FormClosed += delegate(object sender, FormClosedEventArgs e) {
                _notifications.Remove (notification);
            };
            _notifications.Add (notification);
            notification.Show ();
        }

        /// <summary>
        /// Gives the first open notification with this id, or null; ids need not be unique.
        /// </summary>
        public Notification getNotificationWithValue (String id) {
            return _notifications.Find (n => n.value == id);
        }

        // Called on each top-level page load: a notification survives as many as its persistence
        public void onPageLoad () {
            // Iterates over a copy, because Close raises FormClosed, whose handler removes the
            // window from the list in mid-loop.
            foreach (var notification in _notifications.ToArray ()) {
                if (notification.persistence == 0) {
                    notification.Close ();
                } else {
                    --notification.persistence;
                }
            }
        }
    }

    class Notification : Form
    {
        public readonly String value;
        public int persistence;

        public Notification (String msg, String id, Button[] actionButtons, int persistence) {
            value = id;
            this.persistence = persistence;
            Text = "B-Folders";
            TopMost = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.Manual;
            // Placed at the top edge of the working area, 320 pixels left of its right edge: a
            // 1920-wide area at (0,0) puts it at (1600, 0).
            Location = Screen.PrimaryScreen.WorkingArea.Location + new Size (Screen.PrimaryScreen.WorkingArea.Width - 320, 0);
            var panel = new FlowLayoutPanel ();
            panel.AutoSize = true;
            panel.Controls.Add (new Label { Text = msg, AutoSize = true, Margin = new Padding (8) });
            panel.Controls.AddRange (actionButtons);
            Controls.Add (panel);
        }
    }
}
