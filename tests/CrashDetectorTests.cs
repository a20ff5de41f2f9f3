/*
 * Tests feed lines to a CrashDetector through Dispatch and then inspect the CrashHelperForm
 * windows it opens, reading their controls by name from Application.OpenForms. Because OpenForms
 * is shared by the whole process, parallel runs are turned off and Dispose closes every form after
 * each test, so each test's form counts start from zero. The tests that resolve addresses first
 * build a real workspace with the ARM assembler and linker through sh, then click Generate and
 * check Error.txt and the parser output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrashDetector.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it.
    /// </summary>
    public class CrashDetectorTests : IDisposable
    {
        const string FaultStart = "++ MbedOS Fault Handler ++\r\n";
        const string RebootLine = "= System will be rebooted due to a fatal error =\r\n";
        /// <summary>
        /// Noise alone never opens a form, as the first test asserts.
        /// </summary>
        static readonly string[] Noise = { "Booting firmware v1.2\r\n", "sensor: ready\r\n" };
        /// <summary>
        /// A complete dump ending in RebootLine; the first test shows that RebootLine by itself is
        /// enough to open a form.
        /// </summary>
        static readonly string[] Dump = { FaultStart, "SP   : 0007FFF0\r\n", "LR   : 00001005\r\n", "PC   : 0000100A\r\n", "-- MbedOS Fault Handler --\r\n", RebootLine };

        public void Dispose()
        {
            // The forms are copied with ToArray first, because closing a form removes it from
            // OpenForms while the loop would still be enumerating it.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
            }
        }

        static CrashHelperForm[] HelperForms()
        {
            return Application.OpenForms.OfType<CrashHelperForm>().ToArray();
        }

        /// <summary>
        /// Each line already ends in "\r\n", matching what the serial reader passes to Dispatch.
        /// </summary>
        static void Send(CrashDetector detector, params string[] lines)
        {
            foreach (string line in lines)
            {
                detector.Dispatch(line);
            }
        }

        /// <summary>
        /// Controls are found by Name, so a renamed control makes this return null and the test
        /// throws.
        /// </summary>
        static string Text(Form form, string control)
        {
            return form.Controls[control].Text;
        }

        static bool GenerateEnabled(Form form)
        {
            return form.Controls["generateResultsBtn"].Enabled;
        }

        static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// Builds the .elf and .map of data/app.s into ws/App/BUILD in a new temporary folder and
        /// links ws/App-SHELL/mbed-os to stubs/mbed-os, as the README does. Returns the build folder.
        /// </summary>
        static string LayOutWorkspace()
        {
            // Four levels above the test binaries is the repository root, which holds
            // tests/data/app.s and stubs/mbed-os.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            // A random temp folder gives every call its own workspace, so tests that move or
            // rename files don't affect each other.
            string ws = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ws");
            // $1 is the workspace and $2 the root, because "sh" fills $0. Code is linked at
            // 0x1000, so dump addresses such as 0x100A fall inside the app.
            string script = "mkdir -p $1/App/BUILD $1/App-SHELL && cd $1/App/BUILD"
                + " && arm-none-eabi-as -o app.o $2/tests/data/app.s"
                + " && arm-none-eabi-ld -Ttext=0x1000 -e main -Map=app.map -o app.elf app.o"
                + " && ln -s $2/stubs/mbed-os $1/App-SHELL/mbed-os";
            Process sh = Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\" sh " + ws + " " + root) { UseShellExecute = false });
            sh.WaitForExit();
            // A missing toolchain fails here instead of producing confusing assertions later.
            Assert.Equal(0, sh.ExitCode);
            return Path.Combine(ws, "App", "BUILD");
        }

        [Fact]
        public void EachFaultDumpOpensOneHelperForm()
        {
            CrashDetector detector = new CrashDetector();
            Send(detector, Noise);
            Assert.Empty(HelperForms());
            Send(detector, Dump);
            Assert.Single(HelperForms());
            Send(detector, Noise.Concat(Dump).ToArray());
            Assert.Equal(2, HelperForms().Length);
            Send(detector, RebootLine);
            Assert.Equal(3, HelperForms().Length);
        }

        [Fact]
        public void GenerateResultsResolvesEachCrashOwnDump()
        {
            string build = LayOutWorkspace();
            // Resolves to ws/App-SHELL/Error.txt, beside the linked mbed-os.
            string errorFile = Path.Combine(build, "../../App-SHELL/Error.txt");
            CrashDetector detector = new CrashDetector { BuildPath = build };
            Send(detector, Noise.Concat(Dump).ToArray());
            CrashHelperForm form = HelperForms().Single();
            Assert.Equal(build, Text(form, "folderPathTextbox"));
            Assert.True(GenerateEnabled(form));
            Click(form, "generateResultsBtn");
            // Error.txt holds the dump from FaultStart through RebootLine, with the preceding
            // noise left out.
            Assert.Equal(string.Concat(Dump), File.ReadAllText(errorFile));
            Assert.Contains("Crash location = read_sensor [0x0000100A]", Text(form, "outputTextbox"));
            Assert.Contains("Caller location = main [0x00001005]", Text(form, "outputTextbox"));
            Assert.Contains("[0007FFF0]", Text(form, "outputTextbox"));
            form.Close();

            // The register order differs and the closing handler line is absent. The assertions
            // below show Error.txt is replaced rather than appended, and the crash and caller
            // symbols swap.
            string[] secondDump = { FaultStart, "PC   : 00001002\r\n", "LR   : 0000100F\r\n", "SP   : 0007FFE8\r\n", RebootLine };
            Send(detector, Noise.Concat(secondDump).ToArray());
            form = HelperForms().Single();
            Click(form, "generateResultsBtn");
            Assert.Equal(string.Concat(secondDump), File.ReadAllText(errorFile));
            Assert.Contains("Crash location = main [0x00001002]", Text(form, "outputTextbox"));
            Assert.Contains("Caller location = read_sensor [0x0000100F]", Text(form, "outputTextbox"));
            form.Close();

            // A parser nearer the build folder that warns on stderr beyond a pipe's buffer first.
            string chatty = Path.Combine(build, "../Chatty-SHELL/mbed-os/tools/debug_tools/crash_log_parser");
            // build/.. is ws/App, so this shell folder lies inside the App folder rather than
            // beside it.
            Directory.CreateDirectory(chatty);
            // This writes about 80,000 bytes of stderr before stdout. The alarm kills the script
            // after ten seconds if its pipe is never drained.
            File.WriteAllText(Path.Combine(chatty, "crash_log_parser.py"), "import signal, sys\nsignal.alarm(10)\nsys.stderr.write('warning\\n' * 10000)\nprint('Crash location = main')\n");
            Send(detector, Dump);
            form = HelperForms().Single();
            Click(form, "generateResultsBtn");
            // Exact equality shows that stderr is kept out of the output and that this parser was
            // chosen over App-SHELL's.
            Assert.Equal("Crash location = main\n", Text(form, "outputTextbox"));
        }

        [Fact]
        public void SetCrashFolderPathNeedsMapElfAndShellScript()
        {
            string build = LayOutWorkspace();
            string app = Path.GetDirectoryName(build);
            string shell = Path.Combine(app, "../App-SHELL");
            CrashDetector detector = new CrashDetector();
            Send(detector, Dump);
            CrashHelperForm form = HelperForms().Single();
            // A detector with no BuildPath starts its form with this message and Generate
            // disabled.
            Assert.Equal("Folder path does not exist!", Text(form, "folderPathTextbox"));
            Assert.False(GenerateEnabled(form));

            form.FolderPath = build;
            Assert.Equal(build, Text(form, "folderPathTextbox"));
            Assert.True(GenerateEnabled(form));
            // An accepted folder is written back to the detector.
            Assert.Equal(build, detector.BuildPath);

            // Every refusal shows its message in the path box, disables Generate and leaves the
            // remembered BuildPath untouched.
            Action<string, string> expectRefused = (folder, message) =>
            {
                form.FolderPath = folder;
                Assert.Equal(message, Text(form, "folderPathTextbox"));
                Assert.False(GenerateEnabled(form));
                Assert.Equal(build, detector.BuildPath);
            };
            expectRefused(Path.Combine(build, "missing"), "Folder path does not exist!");
            expectRefused(app, ".map and .elf files not preset");
            // Now build has only the .elf and app has only the .map.
            File.Move(Path.Combine(build, "app.map"), Path.Combine(app, "app.map"));
            expectRefused(build, ".map file not present.");
            expectRefused(app, ".elf file not present.");
            File.Move(Path.Combine(app, "app.map"), Path.Combine(build, "app.map"));
            Directory.Move(shell, shell + ".old");
            expectRefused(build, "Good not find '-Shell' Folder");
            // An empty -SHELL folder passes the folder check but fails the parser lookup.
            Directory.CreateDirectory(shell);
            expectRefused(build, "Could not find crash_log_parser.py in Shell folder");
            Directory.Delete(shell);
            Directory.Move(shell + ".old", shell);

            // A new dump opens a fresh form, which starts from the detector's remembered path and
            // is usable at once.
            Send(detector, Dump);
            CrashHelperForm next = HelperForms().Last();
            Assert.NotSame(form, next);
            Assert.Equal(build, Text(next, "folderPathTextbox"));
            Assert.True(GenerateEnabled(next));
        }

        [Fact]
        public void GenerateResultsShowsParserErrorForEmptyDump()
        {
            string build = LayOutWorkspace();
            CrashDetector detector = new CrashDetector { BuildPath = build };
            // A lone reboot line gives a dump without a handler section, which the parser reports
            // as an error.
            Send(detector, RebootLine);
            CrashHelperForm form = HelperForms().Single();
            Click(form, "generateResultsBtn");
            Assert.StartsWith("Error: no MbedOS Fault Handler section", Text(form, "outputTextbox"));
        }

        [Fact]
        public void HelpButtonExplainsTheFolderPath()
        {
            // The form is built without a detector, so the help text doesn't depend on one.
            CrashHelperForm form = new CrashHelperForm();
            form.Show();
            Click(form, "fetchWarningsBtn");
            Assert.StartsWith("The Folder Path should be pointed to the Build Folder", Text(form, "outputTextbox"));
        }
    }
}
