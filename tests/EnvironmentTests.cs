/*
 * Runs Environment.exe as a separate mono process against a pipe-separated service table and
 * checks its exit code and the table it leaves. Each line holds a service name, a start-type
 * number, a status, an account, then the services it depends on. The tests expect exit code 2 when
 * ZuneNetworkSvc ends up running or already was, and 1 when it is missing or still stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class EnvironmentTests
    {
        // Runs Environment.exe under mono on the given service table; returns its exit code and leaves the table's new text in table.
        // A crash would print to standard error, so it must stay empty.
        private static int RunEnvironment(ref string table)
        {
            // A fresh GUID file name keeps runs from overwriting each other's table.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, table);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Environment.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["SERVICES_FILE"] = path;
            using (Process process = Process.Start(info))
            {
                // Standard error is read to its end before waiting, since waiting first can hang
                // once the child fills the pipe buffer.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                table = File.ReadAllText(path);
                // The file is deleted before the assertion so a failing check still leaves no temp
                // file behind.
                File.Delete(path);
                Assert.Equal("", error);
                return process.ExitCode;
            }
        }

        private static string[] Line(string table, string name)
        {
            // Single throws unless exactly one line has that name; the empty piece after the
            // trailing newline never matches a real name.
            return table.Split('\n').Select(line => line.Split('|')).Single(fields => fields[0] == name);
        }

        [Fact]
        public void EnablesChainSwitchesAccountAndStarts()
        {
            string table = "ZuneNetworkSvc|4|Stopped|.\\ZuneUser|MediaSvc|BusSvc\n"
                + "MediaSvc|4|Stopped|NT AUTHORITY\\LocalService|BusSvc\n"
                + "BusSvc|2|Running|LocalSystem\n"
                + "WMZuneComm|4|Stopped|LocalSystem\n";

            Assert.Equal(2, RunEnvironment(ref table));

            Assert.Equal(new[] { "ZuneNetworkSvc", "3", "Running", "NT AUTHORITY\\LocalSystem", "MediaSvc", "BusSvc" }, Line(table, "ZuneNetworkSvc"));
            Assert.Equal(new[] { "MediaSvc", "3", "Running", "NT AUTHORITY\\LocalService", "BusSvc" }, Line(table, "MediaSvc"));
            Assert.Equal(new[] { "BusSvc", "2", "Running", "LocalSystem" }, Line(table, "BusSvc"));
            // WMZuneComm's start type is expected to change from 4 to 3 although nothing here
            // requires it to run.
            Assert.Equal("3", Line(table, "WMZuneComm")[1]);
        }

        [Fact]
        public void ServiceWithoutDependenciesStarts()
        {
            string table = "ZuneNetworkSvc|4|Stopped|LocalSystem\n"
                + "WMZuneComm|4|Stopped|LocalSystem\n";

            Assert.Equal(2, RunEnvironment(ref table));
            Assert.Equal(new[] { "ZuneNetworkSvc", "3", "Running", "LocalSystem" }, Line(table, "ZuneNetworkSvc"));
        }

        [Fact]
        public void ServiceNotInstalledExitsOne()
        {
            string table = "WMZuneComm|3|Stopped|LocalSystem\n";

            Assert.Equal(1, RunEnvironment(ref table));
        }

        [Fact]
        public void AlreadyRunningLeavesTableAlone()
        {
            string before = "ZuneNetworkSvc|2|Running|LocalSystem|MediaSvc\n"
                + "MediaSvc|3|Running|LocalSystem|BusSvc\n"
                + "BusSvc|2|Running|LocalSystem\n"
                + "WMZuneComm|3|Stopped|LocalSystem\n";
            string table = before;

            Assert.Equal(2, RunEnvironment(ref table));
            // Nothing may be rewritten, not even the stopped WMZuneComm line.
            Assert.Equal(before, table);
        }

        [Fact]
        public void StartStillFailingAfterAccountSwitchExitsOne()
        {
            string table = "ZuneNetworkSvc|3|Stopped|.\\ZuneUser|MediaSvc\n"
                + "MediaSvc|3|Stopped|LocalSystem|BusSvc\n"
                + "BusSvc|3|Stopped|LocalSystem|DriverSvc\n"
                + "DriverSvc|4|Stopped|LocalSystem\n"
                + "WMZuneComm|3|Stopped|LocalSystem\n";

            // The only disabled service is DriverSvc, reached through BusSvc and not listed by
            // ZuneNetworkSvc itself, and the run must still end with code 1.
            Assert.Equal(1, RunEnvironment(ref table));
            Assert.Equal("Stopped", Line(table, "ZuneNetworkSvc")[2]);
        }
    }
}
