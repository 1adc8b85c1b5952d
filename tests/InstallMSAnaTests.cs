/*
 * Runs the built installer under mono from a fresh temporary folder and checks what it prints and
 * the files it changes under the real /usr/share/Thermo tree. Each test gets its own working
 * folder, which Dispose deletes. Dispose also removes ThermoRoot, but only if it was absent when
 * the test began. Several tests run the installer twice and compare bytes, so every edit must
 * apply only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MSAnaInstallation.Tests
{
    // One class, so no two tests touch /usr/share/Thermo at once.
    public class InstallMSAnaTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders from the test binaries' folder; the result must be the repository
        /// root, because src/ and stubs/ are resolved from it.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        const string ThermoRoot = "/usr/share/Thermo";
        const string HostData = ThermoRoot + "/Proteome Discoverer 2.1";
        const string Guid = "FE67681F-2EAD-474B-9FBD-37CAE3383C5B";

        /// <summary>
        /// Read when the test instance is built, before the installer runs, so Dispose can tell
        /// whether the installer created ThermoRoot.
        /// </summary>
        readonly bool thermoRootExisted = Directory.Exists(ThermoRoot);
        /// <summary>
        /// Config files for the gcServer test are placed here, since the installer runs with this
        /// as its working directory.
        /// </summary>
        readonly string cwd = Directory.CreateTempSubdirectory("msana").FullName;

        public void Dispose()
        {
            Directory.Delete(cwd, true);
            if (!thermoRootExisted && Directory.Exists(ThermoRoot))
            {
                Directory.Delete(ThermoRoot, true);
            }
        }

        // Runs the built installer under mono, as the README starts it, from the temporary folder.
        (int ExitCode, string Output) RunInstaller()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Repo, "src/bin/Debug/net48/InstallMSAna.exe"))
            {
                WorkingDirectory = cwd,
                RedirectStandardOutput = true,
            };
            // Mono's IO mapping makes path lookups ignore case and accept backslashes.
            info.Environment["MONO_IOMAP"] = "all";
            // Points ProgramW6432 at the repository's stubs folder instead of a real program files
            // location.
            info.Environment["ProgramW6432"] = Path.Combine(Repo, "stubs");
            using var process = Process.Start(info);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void InstallRunsNodeServerBeforeTheNextStep()
        {
            var (exitCode, output) = RunInstaller();

            Assert.Equal(0, exitCode);
            int server = output.IndexOf("Thermo.Magellan.Server -install");
            Assert.True(server >= 0, output);
            // A missing node message gives IndexOf -1, so the check fails and the message is
            // required too.
            Assert.True(server < output.IndexOf("Called Thermo Node install."), output);
        }

        [Fact]
        public void DeleteRemovesOldLibraryRecursivelyAndToleratesItsAbsence()
        {
            string library = HostData + "/SpectrumLibraries/AnaDB";
            Directory.CreateDirectory(library + "/sub");
            File.WriteAllText(library + "/sub/old.db", "old");

            Assert.Equal(0, RunInstaller().ExitCode);
            Assert.False(Directory.Exists(library));

            // The second run finds no library folder and must still exit 0 and print the message.
            var (exitCode, output) = RunInstaller();
            Assert.Equal(0, exitCode);
            Assert.Contains("Cleared old MS Ana library files.", output);
        }

        [Fact]
        public void PercolatorFeaturesGetTheNodeBlockOnceBeforeAnIndentedClosingLine()
        {
            string features = HostData + "/MagellanDBs/percolator.features";
            Directory.CreateDirectory(Path.GetDirectoryName(features));
            string other = "  <NodeSpecific NodeGuid=\"0A1B2C3D-0000-4000-8000-000000000001\" NodeName=\"Other\">";
            // The closing FeatureList line is indented, unlike the opening one.
            File.WriteAllText(features, "<FeatureList>\n" + other + "\n    <Feature>1</Feature>\n  </NodeSpecific>\n  </FeatureList>\n");

            RunInstaller();
            string[] lines = File.ReadAllLines(features);
            int block = Array.FindIndex(lines, l => l.Contains(Guid));
            Assert.Single(lines, l => l.Contains(Guid));
            Assert.Contains("<Feature>39021040-96B9-4EFF-B909-D41BD840C44C</Feature>", lines[block + 1]);
            // The new block is placed after the existing block, just before the closing
            // FeatureList line. Its NodeSpecific closing line is five lines below the GUID line.
            Assert.Equal("  </NodeSpecific>", lines[block + 5]);
            Assert.Equal("  </FeatureList>", lines[block + 6]);
            // The existing node block must stay unchanged on line index 1.
            Assert.Equal(other, lines[1]);

            byte[] once = File.ReadAllBytes(features);
            RunInstaller();
            Assert.Equal(once, File.ReadAllBytes(features));
        }

        [Fact]
        public void ConfigFilesGetTheServerGCFlagOnce()
        {
            string server = Path.Combine(cwd, "Thermo.Magellan.Server.exe.config");
            string discoverer = Path.Combine(cwd, "Thermo.Discoverer.exe.config");
            File.WriteAllText(server, "<configuration>\n  <runtime>\n  </runtime>\n</configuration>\n");
            File.WriteAllText(discoverer, "<configuration>\n  <appSettings/>\n</configuration>\n");

            RunInstaller();
            // The server config already has runtime, so only the gcServer line, indented with two
            // tabs, goes inside it. The discoverer config gets a whole runtime element before its
            // closing tag.
            Assert.Equal("<configuration>\n  <runtime>\n\t\t<gcServer enabled=\"true\"/>\n  </runtime>\n</configuration>\n",
                File.ReadAllText(server));
            Assert.Equal("<configuration>\n  <appSettings/>\n  <runtime>\n\t\t<gcServer enabled=\"true\"/>\n  </runtime>\n</configuration>\n",
                File.ReadAllText(discoverer));

            byte[] serverOnce = File.ReadAllBytes(server), discovererOnce = File.ReadAllBytes(discoverer);
            RunInstaller();
            Assert.Equal(serverOnce, File.ReadAllBytes(server));
            Assert.Equal(discovererOnce, File.ReadAllBytes(discoverer));
        }
    }
}
