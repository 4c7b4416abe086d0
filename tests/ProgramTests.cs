/*
 * Runs the BatchSync program end to end by loading its assembly, invoking its entry point with
 * command-line arguments and checking the exit code, the printed text and the files left on disk.
 * Each test gets a fresh temporary folder that Dispose deletes. MakeDrawing puts an empty drawing
 * there, optionally with a sibling layout-data file. A successful sync writes that layout-data
 * text into an .iam file beside the drawing. The host's running flag is static and shared, so the
 * one test that clears it sets it back in a finally block.
 */
using Autodesk.Factory.Interop;
using System;
using System.IO;
using System.Reflection;
using Xunit;

// The program writes to the global Console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShellBatchSync.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory("BatchSync").FullName;

        public void Dispose()
        {
            // The delete is recursive because MakeDrawing can create subfolders such as "sub".
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Runs the BatchSync entry point as a user would; returns its exit code and what it printed.
        /// </summary>
        private static (int ExitCode, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            // The original writers are kept so finally can restore them even if the entry point
            // throws; otherwise later tests would print into a discarded StringWriter.
            TextWriter stdOut = Console.Out, stdErr = Console.Error;
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                // The entry point takes one string[] parameter, so args is wrapped in an object
                // array; the cast expects Main to return an int.
                int exitCode = (int)Assembly.Load("BatchSync").EntryPoint.Invoke(null, new object[] { args });
                return (exitCode, output.ToString());
            }
            finally
            {
                Console.SetOut(stdOut);
                Console.SetError(stdErr);
            }
        }

        /// <summary>
        /// Makes an empty drawing, with its layout data beside it when layoutData is given.
        /// </summary>
        private string MakeDrawing(string relativePath, string layoutData = null)
        {
            string drawing = Path.Combine(m_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(drawing));
            File.WriteAllText(drawing, string.Empty);
            if (layoutData != null)
            {
                // ChangeExtension swaps only the last extension, so "sub/nested.dwg" gets
                // "sub/nested.LayoutData" in the same folder.
                File.WriteAllText(Path.ChangeExtension(drawing, "LayoutData"), layoutData);
            }
            return drawing;
        }

        [Theory]
        [InlineData("/?")]
        [InlineData("help")]
        public void HelpPrintsUsage(string arg)
        {
            string output = Run(arg).Output;

            Assert.Contains("** BatchSync Help", output);
            Assert.Contains("Usage: BatchSync.exe [Path to folder] [/s]", output);
            // The absence of "Started" shows that help returns before any sync begins.
            Assert.DoesNotContain("Started", output);
        }

        [Theory]
        [InlineData("line1.dwg")]
        [InlineData("LINE1.DWG")]
        public void DrawingWithLayoutDataIsSynced(string fileName)
        {
            string drawing = MakeDrawing(fileName, "layout of line 1");

            var (exitCode, output) = Run(drawing);

            Assert.Equal(0, exitCode);
            Assert.Contains("** BatchSync finished successfully for AutoCAD layout: " + drawing, output);
            // The .iam holding exactly the layout text shows the layout was opened and saved.
            Assert.Equal("layout of line 1", File.ReadAllText(Path.ChangeExtension(drawing, "iam")));
        }

        [Fact]
        public void DrawingFailsWhenTheHostIsNotRunning()
        {
            string drawing = MakeDrawing("line1.dwg", "layout of line 1");
            // The flag is static, so it is restored in finally to keep every later test's host
            // running.
            InventorAutomation.HostRunning = false;
            try
            {
                var (exitCode, output) = Run(drawing);

                // Exit code 3 is the failure code both here and when layout data is missing.
                Assert.Equal(3, exitCode);
                Assert.Contains("** BatchSync failed for AutoCAD layout: " + drawing, output);
            }
            finally
            {
                InventorAutomation.HostRunning = true;
            }
        }

        [Fact]
        public void UnchangedLayoutIsNotSavedAgain()
        {
            string drawing = MakeDrawing("line1.dwg", "layout of line 1");
            Run(drawing);
            string document = Path.ChangeExtension(drawing, "iam");
            DateTime earlier = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The write time is backdated so the second run can show that no save happened; the
            // document already holds the same content, so it is not dirty.
            File.SetLastWriteTimeUtc(document, earlier);

            Assert.Equal(0, Run(drawing).ExitCode);

            Assert.Equal(earlier, File.GetLastWriteTimeUtc(document));
        }

        [Fact]
        public void DrawingWithoutLayoutDataFails()
        {
            string drawing = MakeDrawing("line1.dwg");

            var (exitCode, output) = Run(drawing);

            Assert.Equal(3, exitCode);
            Assert.Contains("** BatchSync failed for AutoCAD layout: " + drawing, output);
            Assert.Contains(" - Please open the " + drawing + " and save to create " + Path.ChangeExtension(drawing, "LayoutData") + " before sync.", output);
            // No .iam file shows that nothing was opened or saved for this drawing.
            Assert.False(File.Exists(Path.ChangeExtension(drawing, "iam")));
        }

        [Fact]
        public void FolderSyncsTopLevelOnlyUnlessRecursive()
        {
            string top = MakeDrawing("top.dwg", "top layout");
            string upper = MakeDrawing("UPPER.DWG", "upper layout");
            string nested = MakeDrawing(Path.Combine("sub", "nested.dwg"), "nested layout");

            // Without /s, nested.dwg in the subfolder is skipped.
            Assert.Equal(0, Run(m_folder).ExitCode);
            Assert.True(File.Exists(Path.ChangeExtension(top, "iam")));
            Assert.True(File.Exists(Path.ChangeExtension(upper, "iam")));
            Assert.False(File.Exists(Path.ChangeExtension(nested, "iam")));

            // The upper-case "/S" is accepted as the recursive switch.
            string output = Run(m_folder, "/S").Output;
            Assert.Contains("** BatchSync Started for all DWG files in location", output);
            Assert.True(File.Exists(Path.ChangeExtension(nested, "iam")));

            // A failure is not hidden by a later success, whichever of the two drawings comes last.
            string failing = MakeDrawing("failing.dwg");
            Assert.Equal(3, Run(m_folder).ExitCode);
            // Moving the layout data makes top.dwg fail and failing.dwg succeed, so failure still
            // wins whichever order the folder is listed in.
            File.Move(Path.ChangeExtension(top, "LayoutData"), Path.ChangeExtension(failing, "LayoutData"));
            Assert.Equal(3, Run(m_folder).ExitCode);
        }

        [Fact]
        public void ArgumentErrorsPrintTheirMessage()
        {
            // No arguments at all gives the argument-count message.
            Assert.Contains("Invalid number of arguments", Run().Output);
            Assert.Contains("** Path is invalid", Run(Path.Combine(m_folder, "missing.dwg")).Output);
        }

        [Fact]
        public void FileThatIsNotADrawingIsLeftAlone()
        {
            string notDrawing = MakeDrawing("line1.txt", "layout of line 1");

            // A non-drawing file produces no output and no document; the exit code is not checked.
            Assert.Equal(string.Empty, Run(notDrawing).Output);
            Assert.False(File.Exists(Path.ChangeExtension(notDrawing, "iam")));
        }
    }
}
