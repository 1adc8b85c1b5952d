/*
 * Runs a fixed sequence of setup steps for an analysis node of a desktop host application. First
 * it launches the host's server executable with an install argument and waits for it to exit. It
 * then deletes a spectrum library folder. It inserts a node block into a shared feature-list XML
 * file unless the node's GUID is already there. Finally it adds a server garbage-collection
 * element to two config files in the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MSAnaInstallation
{
    class InstallMSAna
    {
        /// <summary>
        /// No step catches exceptions, so a failure in one step stops every later step.
        /// </summary>
        static void Main(string[] args)
        {
            // call thermo installation
            CallInstall();

            // delete obsolete database files
            DeleteDatabaseFiles();

            // add msana to the percolator features (if possible)
            AdaptPercolatorFeatures();

            // set the server garbage collection flag in the thermo config files
            AdaptConfigFiles();
        }

        private static void CallInstall()
        {
            // If ProgramW6432 is not defined, ExpandEnvironmentVariables leaves the token as it
            // is, and Process.Start then fails on that path.
            string execpath = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Thermo\Proteome Discoverer 2.1\System\Release";
            // Wait for the server to exit, so the later steps run after the node install is done.
            Process.Start(execpath + @"\Thermo.Magellan.Server.exe", "-install").WaitForExit();
            Console.WriteLine("Called Thermo Node install.");
        }

        private static void DeleteDatabaseFiles()
        {
            string dbpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Thermo\Proteome Discoverer 2.1\SpectrumLibraries\AnaDB";
            if (Directory.Exists(dbpath))
            {
                // The recursive flag removes the folder together with every file and subfolder in
                // it.
                Directory.Delete(dbpath, true);
            }
            Console.WriteLine("Cleared old MS Ana library files.");
        }


        private static void AdaptPercolatorFeatures()
        {
            string percoconfig = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Thermo\Proteome Discoverer 2.1\MagellanDBs\percolator.features";
            // This is the node GUID that marks the feature file as already patched; it matches the
            // NodeGuid written below.
            string guid = "FE67681F-2EAD-474B-9FBD-37CAE3383C5B";
            if (File.Exists(percoconfig))
            {
                StreamReader percoreader = new StreamReader(percoconfig);
                StringBuilder builder = new StringBuilder();
                // containsnode stops the block from being inserted, and writenode stops the file
                // from being rewritten; both turn on when the GUID appears on any line.
                bool containsnode = false;
                bool writenode = true;
                while (!percoreader.EndOfStream)
                {
                    string line = percoreader.ReadLine();
                    if (line.Contains(guid))
                    {
                        // The perco feature list already contains ms ana features
                        containsnode = true;
                        writenode = false;
                    }
                    // This is a Contains match, so a closing tag with surrounding whitespace gets the
                    // insertion too.
                    if (line.Contains("</FeatureList>"))
                    {
                        if (!containsnode)
                        {
                            // Add MS Ana
                            builder.AppendLine(@"  <NodeSpecific NodeGuid =""FE67681F-2EAD-474B-9FBD-37CAE3383C5B"" NodeName=""MS Ana"">");
                            // Only the score feature is active; the other three stay inside XML
                            // comments.
                            builder.AppendLine(@"    <Feature>39021040-96B9-4EFF-B909-D41BD840C44C</Feature>    <!-- MS Ana Score -->");
                            builder.AppendLine(@"    <!--<Feature>B05915F7-E29F-4A0D-8DAE-56B13B203AE5</Feature>-->    <!-- pA -->");
                            builder.AppendLine(@"    <!--<Feature>C80F9E7B-6AEF-4655-8580-B78069F9B7CE</Feature>-->    <!-- pKT -->");
                            builder.AppendLine(@"    <!--<Feature>A59485AC-8AE0-4719-A1B6-892027520577</Feature>-->    <!-- pLotL -->");
                            builder.AppendLine(@"  </NodeSpecific>");
                        }
                    }
                    // Lines are joined with "\n" whatever their original endings, while AppendLine
                    // uses Environment.NewLine, so a patched file can end up with mixed line
                    // endings.
                    builder.Append(line);
                    builder.Append("\n");
                }
                percoreader.Close();
                // If the GUID appears anywhere, even after the closing tag, the file is left
                // untouched.
                if (writenode)
                {
                    StreamWriter percowriter = new StreamWriter(percoconfig);
                    percowriter.Write(builder.ToString());
                    percowriter.Close();
                }
                Console.WriteLine("Added MS Ana to the Percolator Feature Configuration.");
            }
        }

        private static void AdaptConfigFiles()
        {
            // Both paths are resolved against the process working directory, not the install
            // folder used by CallInstall, so the program must be started from the folder holding
            // these configs.
            string path = Directory.GetCurrentDirectory() + @"\Thermo.Magellan.Server.exe.config";
            SetGCServerFlag(path);
            path = Environment.CurrentDirectory + @"\Thermo.Discoverer.exe.config";
            SetGCServerFlag(path);
        }

        private static void SetGCServerFlag(string path)
        {
            string gcflag = @"<gcServer enabled=""true""/>";
            if (File.Exists(path))
            {
                StreamReader reader = new StreamReader(path);
                StringBuilder builder = new StringBuilder();
                bool containsgcflag = false;
                bool written = false;
                // The loop stops at the first line holding the flag; the partial builder is then
                // thrown away, because nothing is written.
                while (!reader.EndOfStream && !containsgcflag)
                {
                    string line = reader.ReadLine();
                    if (line.Contains(gcflag))
                    {
                        containsgcflag = true;
                    }
                    // Example: for "<runtime>", "</runtime>", "</configuration>", the flag goes
                    // before "</runtime>" and written becomes true, so the branch below is
                    // skipped.
                    if (line.Contains("</runtime>"))
                    {
                        if (!containsgcflag)
                        {
                            builder.AppendLine("\t\t<gcServer enabled=\"true\"/>");
                            written = true;
                        }
                    }
                    // If the file has no runtime section, a full runtime block holding the flag is
                    // added just before the closing configuration tag.
                    if (line.Contains("</configuration") && !written && !containsgcflag)
                    {
                        builder.AppendLine("  <runtime>");
                        builder.AppendLine("\t\t<gcServer enabled=\"true\"/>");
                        builder.AppendLine("  </runtime>");
                        written = true;
                    }
                    builder.Append(line);
                    builder.Append("\n");
                }
                reader.Close();
                if (!containsgcflag)
                {
                    StreamWriter writer = new StreamWriter(path);
                    writer.Write(builder.ToString());
                    writer.Close();
                }
            }
        }
    }
}
