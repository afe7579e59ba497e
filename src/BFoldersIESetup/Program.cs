/*
 * Installs or removes a .NET assembly that is registered for COM, driven by command-line
 * arguments. With "/i <sourceDir>", it copies the main DLL and three dependency DLLs into a fixed
 * folder under the common program files folder, then registers the main DLL with its code base.
 * With "/u", it unregisters that DLL from inside a temporary AppDomain and deletes the folder.
 * When files are locked, the user is asked to close Internet Explorer and may retry, which reruns
 * the whole step recursively.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BFoldersIESetup
{
    class Program
    {
        /// <summary>
        /// These values become the process exit code, and the two negative values tell bad
        /// arguments apart from a failed step.
        /// </summary>
        enum ExitCode
        {
            OK = 0,
            ERROR_IN_ARGS = -1,
            ERROR_IN_EXECUTION = -2,
        }
        const string BHO_MAIN_DLL_FILE_NAME = "BFoldersIEExt.dll";
        const string BHO_DEP_DLL_FILE_NAME = "Interop.SHDocVw.dll";
        const string BHO_DEP2_DLL_FILE_NAME = "Microsoft.mshtml.dll";
        const string BHO_DEP3_DLL_FILE_NAME = "LitJSON.dll";

        /// <summary>
        /// "/i" must be followed by exactly one argument, while "/u" ignores any extra arguments.
        /// For example, "/i" alone gives args.Length 1, so the method returns -1.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 1)
                    return (int)ExitCode.ERROR_IN_ARGS;

                if (args[0] == "/i")
                {
                    if (args.Length != 2)
                        return (int)ExitCode.ERROR_IN_ARGS;

                    if (!install(args[1]))
                        return (int)ExitCode.ERROR_IN_EXECUTION;
                }
                else if (args[0]=="/u")
                {
                    if(!uninstall())
                        return (int)ExitCode.ERROR_IN_EXECUTION;
                }
                else
                    return (int)ExitCode.ERROR_IN_ARGS;
            }
            catch(Exception e)
            {
                // Exceptions that install or uninstall do not handle end up here and produce exit
                // code -2. Examples are a missing source file and a failed assembly load.
                MessageBox.Show(e.Message, "Failure", 
                                                MessageBoxButtons.OK, 
                                                MessageBoxIcon.Error);
                return (int)ExitCode.ERROR_IN_EXECUTION;
            }
            return (int)ExitCode.OK;
        }

        /// <summary>
        /// Install and uninstall both call this, so the folder that gets deleted is the same one
        /// the files were copied into.
        /// </summary>
        private static string getBHOInstallDir()
        {
            // get folder
            string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);

            // Build installation subpath
            return Path.Combine(commonPath, "B-Folders 4 IE Extension");
        }

        /// <summary>
        /// Returns false when the user cancels or registration reports failure. Any other exception
        /// propagates to Main.
        /// </summary>
        private static bool install(string bhoSourceDir)
        {
            // trim quote over argument
            bhoSourceDir = bhoSourceDir.Trim(new Char[] { '"'});

            // Build installation path
            string bhoInstallPath = getBHOInstallDir();

            if (!Directory.Exists(bhoInstallPath))
                Directory.CreateDirectory(bhoInstallPath);


            // bhoInstallAbsPath keeps the main DLL's target path for registration below, while
            // bhoSrcAbsPath is reused for each dependency.
            string bhoSrcAbsPath = Path.Combine(bhoSourceDir, Program.BHO_MAIN_DLL_FILE_NAME);
            string bhoInstallAbsPath = Path.Combine(bhoInstallPath, Program.BHO_MAIN_DLL_FILE_NAME);

            // copy Binaries
            try
            {
                // Copies overwrite any existing files; an IOException from any of the four, other
                // than a missing source file or folder, is treated as the browser holding them open.
                File.Copy(bhoSrcAbsPath, bhoInstallAbsPath, true);
        
                // Dependent dll
                bhoSrcAbsPath = Path.Combine(bhoSourceDir, Program.BHO_DEP_DLL_FILE_NAME);
                string bhoDepInstallPathAbs = Path.Combine(bhoInstallPath, Program.BHO_DEP_DLL_FILE_NAME);
                File.Copy(bhoSrcAbsPath, bhoDepInstallPathAbs, true);

                // Dependent dll2
                bhoSrcAbsPath = Path.Combine(bhoSourceDir, Program.BHO_DEP2_DLL_FILE_NAME);
                bhoDepInstallPathAbs = Path.Combine(bhoInstallPath, Program.BHO_DEP2_DLL_FILE_NAME);
                File.Copy(bhoSrcAbsPath, bhoDepInstallPathAbs, true);

                // Dependent dll3
                bhoSrcAbsPath = Path.Combine(bhoSourceDir, Program.BHO_DEP3_DLL_FILE_NAME);
                bhoDepInstallPathAbs = Path.Combine(bhoInstallPath, Program.BHO_DEP3_DLL_FILE_NAME);
                File.Copy(bhoSrcAbsPath, bhoDepInstallPathAbs, true);
            }
            catch (IOException e) when (!(e is FileNotFoundException || e is DirectoryNotFoundException))
            {
                // Each Retry press adds another nested call to install.
                DialogResult result = showCloseIEFailure();

                // A retry restarts the whole install, including all four copies, using the
                // already trimmed source folder.
                if (result == DialogResult.Retry)
                    return install(bhoSourceDir);
                else
                    return false;
            }

            // register dll
            Assembly assembly = Assembly.LoadFile(bhoInstallAbsPath);
            RegistrationServices regService = new RegistrationServices();
            // SetCodeBase records the installed file's path in the COM registration, so clients
            // can load the DLL from this folder.
            bool ret = regService.RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase);

            // RegisterAssembly returns false when it found no types to register.
            if (!ret)
            {
                MessageBox.Show("Cannot register " + assembly, "Error",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both install and uninstall use the Retry or Cancel result to decide whether to call
        /// themselves again.
        /// </summary>
        static DialogResult showCloseIEFailure()
        {
            return MessageBox.Show("Please close Internet Explorere and try again.", "Error",
                                    MessageBoxButtons.RetryCancel,
                                    MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns false only when the user cancels after the folder delete is denied.
        /// </summary>
        private static bool uninstall()
        {
            string installDir = getBHOInstallDir();
            string bhoInstallAbsPath = Path.Combine(installDir, Program.BHO_MAIN_DLL_FILE_NAME);

            //Now that we know where the assembly is, uninstall it 
            AppDomain bhoDomain = AppDomain.CreateDomain("temp");

            // The assembly is loaded in a separate domain so that unloading the domain in the
            // finally block can release the DLL before the folder is deleted.
            try
            {
                // The Loader object is created inside the new domain and is reached through a
                // proxy, so the load happens there.
                Loader loader = (Loader)bhoDomain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName);
    
                try
                {
                    // If the DLL is already gone, unregistering is skipped and the folder delete
                    // still runs.
                    loader.LoadAssembly(bhoInstallAbsPath);
                    loader.Unregister();
                }
                catch (FileNotFoundException)
                {
                }
            }
            finally
            {
                AppDomain.Unload(bhoDomain);
            }

            try
            {
                // The recursive delete removes the dependency DLLs along with the main one.
                Directory.Delete(installDir,true);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied is treated as the browser holding the files, and a retry repeats
                // the unregistration as well.
                DialogResult result = showCloseIEFailure();

                if (result == DialogResult.Retry)
                    return uninstall();
                else
                    return false;
            }
            catch (DirectoryNotFoundException)
            {

            }
            // A folder that does not exist counts as already uninstalled.
            return true;
        }

    }

    /// <summary>
    /// Deriving from MarshalByRefObject makes calls from the default domain run on the instance
    /// living in the temporary domain.
    /// </summary>
    class Loader : MarshalByRefObject
    {
        private Assembly _assembly = null;

        /// <summary>
        /// Returning null gives the proxy an unlimited lease, so it stays connected between
        /// LoadAssembly and Unregister.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void LoadAssembly(string path)
        {
            // The assembly's identity is read from the file at the given path, and the assembly is
            // then loaded by that identity.
            this._assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
        }

        /// <summary>
        /// LoadAssembly must be called first, because _assembly stays null until then.
        /// </summary>
        public void Unregister()
        {
            RegistrationServices regService = new RegistrationServices();
            regService.UnregisterAssembly(_assembly);
        }
    }
}
