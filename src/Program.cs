/*
 * Syncs drawing layouts through a factory automation object, from a command line naming one layout
 * file or a folder of them. The constructor parses the arguments into either a single file path or
 * a folder path with a recursion flag, and then RunProcess picks the matching mode. Each file goes
 * through SyncProcess, which looks for a sibling "LayoutData" file, opens it through the
 * automation object and saves and closes the resulting document. The outcome becomes a process
 * exit code: 0 for success, 3 for a missing data file or a failed sync, and 2 for other failures.
 * Progress goes to the console and to Trace.
 */
using Autodesk.Factory.Interop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ShellBatchSync
{
    class Program
    {
        /// <summary>
        /// Supplies the factory automation object and the running application whose active document
        /// is saved after a layout opens.
        /// </summary>
        readonly InventorAutomation m_InventorAutomation = new InventorAutomation();
            
        private string m_folderPath = string.Empty;
        private string m_acadLayoutFileName;
        /// <summary>
        /// Filled by each call to GetFactoryAutomationObject, so it holds only the latest result.
        /// </summary>
        private object m_factoryAutomationObject;
        /// <summary>
        /// Holds the result of the most recent sync; in folder mode the first failure is kept.
        /// </summary>
        private static int exitCode = 0;
        private bool m_recursiveSearch = false;

        static int Main(string[] args)
        {
            try
            {
                new Program(args).RunProcess();
            }
            catch (ArgumentException argEx)
            {
                Console.Out.WriteLine(argEx.Message);
            }
            return exitCode;
        }

        private Program(string[] args)
        {
            ProcessArgs(args);
        }

        private void ProcessArgs(string[] args)
        {
            // Help is recognised only when it is the sole argument. Returning leaves both paths
            // empty, so RunProcess then does nothing.
            if(0 == args.Length)
            {
                throw new ArgumentException("Invalid number of arguments");
            }
            else if (1 == args.Length)
            {
                if (args[0] == "/?" || args[0] == "help")
                {
                    Console.Out.WriteLine("** BatchSync Help ");
                    Console.Out.WriteLine("** To Sync single DWG file Usage: BatchSync.exe [Path to DWG] ");
                    Console.Out.WriteLine("** To Sync All DWG files in a top level folder only of a given location Usage: BatchSync.exe [Path to folder] ");
                    Console.Out.WriteLine("** To Sync All DWG files in a given location including sub-folders Usage: BatchSync.exe [Path to folder] [/s]");

                    return;
                }
            }

            string path = args[0];

            // A file that exists but lacks a ".dwg" extension, in any case, is ignored without any
            // message.
            if (File.Exists(path))
            {
                if (Path.GetExtension(path).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    m_acadLayoutFileName = path;
                }
            }
            else if (Directory.Exists(path))
            {
                m_folderPath = path;
                // The second argument is matched in any case, so "/S" also recurses, and any
                // further arguments are ignored.
                m_recursiveSearch = ((args.Count() > 1) && (args[1].ToLower() == "/s"));
            }
            else
            {
                throw new ArgumentException("** Path is invalid");
            }

        }

        private object GetFactoryAutomationObject()
        {
            string errorreason = string.Empty;
            // The automation object is requested again for every file rather than cached. On
            // failure only the reason is logged, and the caller decides from the returned value.
            if (!m_InventorAutomation.TryGetFactoryAutomation(out m_factoryAutomationObject, out errorreason))
            {
                LogMessage(errorreason);
            }
            return m_factoryAutomationObject;
        }

        private int SyncProcess(string acadLayoutFileName)
        {
            LogMessage("------ Starting BatchSync");

            try
            {
                try
                {
                    // The data file shares the drawing's name and folder, so "C:\plant\a.dwg" is
                    // looked up as "C:\plant\a.LayoutData".
                    var layoutDataFileName = Path.ChangeExtension(acadLayoutFileName, "LayoutData");
                    if (File.Exists(layoutDataFileName))
                    {
                        // Any exception thrown by the sync, including one for an unavailable
                        // automation object or an unopened layout, lands in the inner handler
                        // below and yields code 3.
                        SyncInventorLayoutFromAutoCADLayout(layoutDataFileName);
                        Console.Out.WriteLine("** BatchSync finished successfully for AutoCAD layout: " + acadLayoutFileName);
                        Console.Out.WriteLine(" - BatchSync returning Exit Code:  0");
                        LogMessage("** BatchSync finished successfully for AutoCAD layout: " + acadLayoutFileName);
                        LogMessage(" - BatchSync returning Exit Code:  0");
                        exitCode = 0;
                        return exitCode;
                    }
                    else 
                    {
                        Console.Out.WriteLine("** BatchSync failed for AutoCAD layout: " + acadLayoutFileName);
                        Console.Out.WriteLine(" - Please open the " + acadLayoutFileName + " and save to create " + layoutDataFileName + " before sync.");
                        Console.Out.WriteLine(" - BatchSync returning Exit Code:  3");
                        LogMessage("** BatchSync failed for AutoCAD layout: " + acadLayoutFileName);
                        LogMessage(" - Please open the " + acadLayoutFileName + " and save to create " + layoutDataFileName + " before sync.");
                        LogMessage(" - BatchSync returning Exit Code:  3");
                        exitCode = 3;
                        return exitCode;
                    }
                }
                catch (Exception ex)
                {
                    string exMessage = string.Format("** Exception occurred during processing: {0}", ex.Message);
                    LogMessage("** BatchSync failed for AutoCAD layout: " + acadLayoutFileName);
                    LogMessage(exMessage);
                    LogMessage("=============================================================");
                    Console.Error.WriteLine("** BatchSync failed for AutoCAD layout: " + acadLayoutFileName);
                    Console.Error.WriteLine(exMessage);
                    Console.Error.WriteLine(" - BatchSync returning Exit Code:  3");
                    exitCode = 3;
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("** Exception occurred during processing:  program arguments:\n"
                    + ex.ToString());
                Console.Error.WriteLine(" - BatchSync returning Exit Code:  2");
                exitCode = 2;
                return exitCode;
            }
        }

        public void SyncInventorLayoutFromAutoCADLayout(string layoutDataFileName)
        {
            dynamic factoryAutomationObject = GetFactoryAutomationObject();

            // Null when the automation object could not be obtained; the reason has already been
            // logged, and the file fails.
            if (factoryAutomationObject != null) 
            {
                if (factoryAutomationObject.OpenLayout(layoutDataFileName))
                {
                    // The document that opening the layout made active is taken as the one to
                    // save.
                    Inventor._Document doc = m_InventorAutomation.InventorApplication.ActiveDocument;

                    // The document is closed only when its own path, with the extension swapped,
                    // names the same data file, compared without regard to case; otherwise it is
                    // left open.
                    if (doc != null && string.Compare(Path.ChangeExtension(doc.FullFileName, "LayoutData"), layoutDataFileName, ignoreCase: true) == 0)
                    {
                        if (doc.Dirty)
                        {
                            // The document is saved only when it has changes. Closing then skips
                            // the save because any needed save has already been done.
                            doc.Save2();
                        }
                        doc.Close(SkipSave: true);
                    }
                }
                else
                {
                    throw new InvalidOperationException("The layout could not be opened: " + layoutDataFileName);
                }
            } 
            else
            {
                throw new InvalidOperationException("The factory automation object is not available");
            }

        }

        private void RunProcess()
        {
            // ProcessArgs sets at most one of the two paths, so at most one mode runs.
            if (!string.IsNullOrEmpty(m_acadLayoutFileName))
            {
                Console.Out.WriteLine("** BatchSync Started for a single file");
                SyncFile();
            }
            if (!string.IsNullOrEmpty(m_folderPath))
            {
                Console.Out.WriteLine("** BatchSync Started for all DWG files in location ");
                SyncFolder();
            }

        }

        private void SyncFile()
        {
            SyncProcess(m_acadLayoutFileName);
        }

        private void SyncFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(m_folderPath);

            // The mode decides whether subfolders are searched as well as the top folder.
            SearchOption recurseSubFolders = m_recursiveSearch ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Every file is tried in turn; a failure never stops the loop, and its exit code is
            // kept so that a later success does not hide it. The extension is matched in any case.
            int folderExitCode = 0;
            foreach(var dwgFile in dir.GetFiles("*", recurseSubFolders).Where(f => f.Extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)))
            {   
                int fileExitCode = SyncProcess(dwgFile.FullName);
                // Only the first non-zero code is kept. For example, files returning 0, 3 and then
                // 2 leave 3. An empty folder leaves 0.
                if (folderExitCode == 0)
                {
                    folderExitCode = fileExitCode;
                }
            }
            // This overwrites the code that each SyncProcess call stored in the static field, so
            // the kept first failure is what Main returns.
            exitCode = folderExitCode;
        }

        static void LogMessage(string message, params object[] args)
        {
            // The message is used as a format string only when arguments are passed. Because of
            // that, calls with none, which are all the calls here, can log paths containing braces
            // without a format error.
            string messageToLog = (args.Length == 0) ? message : string.Format(message, args);
            // Each line is prefixed with the process id, which tells apart the output of several
            // runs that share one trace listener.
            Trace.WriteLine(string.Format("{0}: {1}", Process.GetCurrentProcess().Id, messageToLog));
        }
    }
}
