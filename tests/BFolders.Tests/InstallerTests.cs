/*
 * Tests the installer executable by running it under mono as a separate process and checking its
 * exit codes for bad arguments and for uninstall with nothing installed. It also registers and
 * unregisters the helper type directly and checks that its Browser Helper Objects key under HKLM
 * appears and then disappears.
 */
using System;
using System.Diagnostics;
using System.IO;
using BFoldersIEExt;
using Microsoft.Win32;
using Xunit;

namespace BFolders.Tests
{
    public class InstallerTests
    {
        static int runInstaller (String args) {
            var exe = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "BFoldersIESetup.exe");
            var dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ()));
            // The exe path is quoted so spaces in the base directory stay one argument, while args
            // are appended as they are.
            var info = new ProcessStartInfo ("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = dir.FullName };
            using (var process = Process.Start (info)) {
                process.WaitForExit ();
                // the exit code is a byte on Unix
                return (sbyte)process.ExitCode;
            }
        }

        [Theory]
        [InlineData ("")]
        [InlineData ("/x")]
        [InlineData ("/i")]
        public void badArgumentsGiveMinusOne (String args) {
            // An exit code of 255 becomes -1 after the sbyte cast.
            Assert.Equal (-1, runInstaller (args));
        }

        [Fact]
        public void uninstallWithNothingInstalledSucceeds () {
            Assert.Equal (0, runInstaller ("/u"));
        }

        // RegistrationServices calls these during /i and /u where COM registration works
        [Fact]
        public void registrationAddsAndRemovesBHOKey () {
            var keyName = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{92a60a4c-e3d5-4860-9081-a7292b475379}";
            BFoldersMBHO.registerBHO (typeof (BFoldersMBHO));
            using (var key = Registry.LocalMachine.OpenSubKey (keyName)) {
                // The test expects NoExplorer to be stored as the integer 1.
                Assert.Equal (1, key.GetValue ("NoExplorer"));
            }
            BFoldersMBHO.unregisterBHO (typeof (BFoldersMBHO));
            // OpenSubKey returns null for a missing key, so unregistering must delete the whole
            // key.
            Assert.Null (Registry.LocalMachine.OpenSubKey (keyName));
        }
    }
}
