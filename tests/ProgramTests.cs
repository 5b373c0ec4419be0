/*
 * End-to-end tests that launch the built exe as a separate process, feed it standard input and
 * check what it prints. Each test builds fake engine folders under a fresh temp tree and then runs
 * commands against them. Later `l` runs read back what earlier runs stored, so the registry
 * folders carry state from one run to the next within a test. The constructor must create the scan
 * and home folders before Build is called, and Dispose removes the whole tree afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UERegister.Tests
{
    /// <summary>
    /// Runs the built exe under Mono as a user does, each test with its own HOME (current user
    /// registry) and MONO_REGISTRY_PATH (local machine registry).
    /// </summary>
    public class ProgramTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UERegister.exe");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own unique root and
        /// never sees registry entries left by another test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string scan;

        public ProgramTests()
        {
            scan = Path.Combine(root, "scan");
            Directory.CreateDirectory(scan);
            Directory.CreateDirectory(Path.Combine(root, "home"));
        }

        public void Dispose()
        {
            // The recursive delete also removes the home and machine folders that the exe wrote
            // its registry data into.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// A null keyText writes no key file, while an empty string writes an empty one. The editor
        /// file is empty because only its presence matters. For example, Build("B", "Legacy",
        /// "UE4Register.key", "UnrealEditor.exe") creates
        /// scan/B/Engine/Binaries/Win64/UnrealEditor.exe and scan/B/UE4Register.key.
        /// </summary>
        string Build(string name, string keyText = null, string keyFile = "UERegister.key", string editor = "UE4Editor.exe")
        {
            string dir = Path.Combine(scan, name);
            Directory.CreateDirectory(Path.Combine(dir, "Engine/Binaries/Win64"));
            File.WriteAllText(Path.Combine(dir, "Engine/Binaries/Win64", editor), "");
            if (keyText != null)
            {
                File.WriteAllText(Path.Combine(dir, keyFile), keyText);
            }
            return dir;
        }

        string Start(string file, string args, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = root
            };
            info.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "machine");
            // TERM is fixed so console behaviour does not depend on the environment the test
            // runner happens to have.
            info.EnvironmentVariables["TERM"] = "xterm";
            using (Process process = Process.Start(info))
            {
                // Input is written and stdin closed first, so a program waiting for more keys sees
                // end of stream instead of blocking forever.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot deadlock the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Run(string args, string input = "")
        {
            return Start("mono", "\"" + Exe + "\" " + args, input);
        }

        // Console.ReadKey needs a terminal, so 'c' and 'f' run inside a pseudo-terminal.
        string RunInTerminal(string args, string keys)
        {
            // script -q suppresses its banner and -e returns the child's exit status. The
            // typescript goes to /dev/null, and the keys are delivered through the
            // pseudo-terminal.
            return Start("script", "-qec \"mono '" + Exe + "' " + args + "\" /dev/null", keys);
        }

        static int Count(string text, string part)
        {
            // Splitting yields one more piece than there are non-overlapping matches: "a,b,a"
            // split on "a" gives three pieces, so the count is 2.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void NoOrUnknownCommandPrintsUsage()
        {
            Assert.Contains("usage: UERegister", Run(""));
            Assert.Contains("usage: UERegister", Run("bogus " + scan));
        }

        [Fact]
        public void UpdateRegistersEachBuildOnceUnderItsKeyFileName()
        {
            string named = Build("A", "Named");
            // Build A holds both key file names, and only the UERegister.key name may be used.
            File.WriteAllText(Path.Combine(named, "UE4Register.key"), "Ignored");
            string legacy = Build("B", "Legacy", "UE4Register.key", "UnrealEditor.exe");
            string unkeyed = Build("C");
            string empty = Build("E", "");
            Directory.CreateDirectory(Path.Combine(scan, "D"));

            // D lacks an editor binary, so A, B, C and E make four builds. The missing path must
            // be skipped without being reported.
            string output = Run("u " + scan + " " + Path.Combine(root, "missing"));
            // A second update over the same folder checks that builds are not registered twice.
            Run("update " + scan);
            string list = Run("l");

            Assert.Contains("Found 4 builds.", output);
            Assert.DoesNotContain("missing", output);
            Assert.Contains("'Named' @ \"" + named + "\"", list);
            Assert.Contains("'Legacy' @ \"" + legacy + "\"", list);
            Assert.DoesNotContain("Ignored", list);
            Assert.Equal(1, Count(list, unkeyed + "\""));
            Assert.DoesNotContain(empty, list);
            Assert.Contains(" -- none", list);
        }

        [Fact]
        public void ListShowsOfficialNamedAndUnnamedBuilds()
        {
            string named = Build("N", "Named");
            string unnamed = Build("G", "{1234}");
            Run("u " + scan);
            // A local machine key is written directly as the folder and values.xml layout the Mono
            // registry reads, standing for an official install.
            string official = Path.Combine(root, "machine/LocalMachine/software/epicgames/unreal engine/4.27");
            Directory.CreateDirectory(official);
            File.WriteAllText(Path.Combine(official, "values.xml"),
                "<values><value name=\"InstalledDirectory\" type=\"string\">/opt/UE_4.27</value></values>");

            // Upper case checks that commands are matched regardless of case.
            string list = Run("LIST");

            Assert.Contains("Version 4.27 @ \"/opt/UE_4.27\"", list);
            Assert.DoesNotContain(" -- none", list);
            Assert.Contains("Custom Install Builds\n=====================\n'Named' @ \"" + named + "\"\n", list);
            Assert.Contains("Unnamed Install Builds\n=====================\n{1234} @ \"" + unnamed + "\"\n", list);
        }

        [Fact]
        public void CleanAsksForEachOrphanAndDeletesOnlyOnYes()
        {
            Build("X", "Orphan1");
            Build("Y", "Orphan2");
            Build("Z", "Kept");
            Run("u " + scan);
            Directory.Delete(Path.Combine(scan, "X"), true);
            Directory.Delete(Path.Combine(scan, "Y"), true);

            // 'n' answers the first orphan prompt and 'y' the second. The assertions only count
            // results, so which orphan is asked about first does not matter.
            string output = RunInTerminal("c", "ny");
            string list = Run("l");

            Assert.Equal(2, Count(output, "Found Orphan"));
            Assert.Contains("1 orphans deleted.", output);
            Assert.Equal(1, Count(list, "'Orphan"));
            Assert.Contains("'Kept'", list);
        }

        [Fact]
        public void FullscanUpdatesThenCleans()
        {
            Build("Old", "Old");
            Run("u " + scan);
            Directory.Delete(Path.Combine(scan, "Old"), true);
            Build("New", "New");

            string output = RunInTerminal("F " + scan, "y");
            string list = Run("l");

            Assert.Contains("Found 1 builds.", output);
            Assert.Contains("1 orphans deleted.", output);
            Assert.Contains("'New'", list);
            Assert.DoesNotContain("'Old'", list);
        }

        [Fact]
        public void RemoveDeletesOnlyTheChosenNumber()
        {
            Build("R1", "First");
            Build("R2", "Second");
            Run("u " + scan);

            // A non-number aborts, and 3 is out of range with only two builds. Which build number
            // 2 maps to depends on list order, so only the remaining total is checked.
            Assert.Contains("Aborted!", Run("r", "x\n"));
            Assert.DoesNotContain("Removing", Run("r", "3\n"));
            Assert.Contains("...Done!", Run("remove", "2\n"));
            string list = Run("l");

            Assert.Equal(1, Count(list, "'First'") + Count(list, "'Second'"));
        }

        [Fact]
        public void UnprivilegedUserIsRefusedAndChangesNothing()
        {
            Build("A", "Blocked");

            // setpriv runs the exe as user and group 65534 with no supplementary groups, to show
            // that it refuses before scanning and writes nothing.
            string output = Start("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + Exe + "\" u " + scan, "");

            Assert.Contains("requires Admin", output);
            Assert.DoesNotContain("Scanning", output);
            Assert.DoesNotContain("Blocked", Run("l"));
        }
    }
}
