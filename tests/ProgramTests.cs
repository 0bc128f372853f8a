using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Launch_Without_FIPS.Tests
{
    // The tests share one display for their message boxes, so they stay in one class and run one at a time.
    public class ProgramTests
    {
        private readonly string _dir =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private string Key => _dir + "/reg/LocalMachine/system/currentcontrolset/control/lsa/fipsalgorithmpolicy";

        private string Policy => File.ReadAllText(Key + "/values.xml");

        private string Child => _dir + "/child.sh";

        public ProgramTests()
        {
            // The program to launch records the policy it sees, then a moment later that it ended.
            File.WriteAllText(Child, $"#!/bin/sh\ncp {Key}/values.xml seen\nsleep 3\ntouch ran\n");
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Sh($"cp -r '{bin}/../../../../stubs' reg && cp '{bin}/Launch Without FIPS.exe' . && chmod 777 . && chmod +x child.sh");
        }

        // Runs the exe as a user does, with MONO_REGISTRY_PATH at the copy of stubs/, and closes its message box.
        private int Launch(string args, bool box = false, string user = "")
        {
            var run = $"MONO_REGISTRY_PATH=reg {user} mono 'Launch Without FIPS.exe' {args}";
            return Sh(box ? run + " & timeout 60 xdotool search --sync --name '^OK$' && xdotool key Return && wait $!" : run);
        }

        private int Sh(string script)
        {
            File.WriteAllText(_dir + "/t.sh", script);
            using (var process = Process.Start(new ProcessStartInfo("sh", "t.sh") { WorkingDirectory = _dir, UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void LaunchRunsProgramWithPolicyOffWaitsForItThenTurnsPolicyOn()
        {
            Assert.Equal(0, Launch(Child));
            Assert.Contains(">0<", File.ReadAllText(_dir + "/seen"));
            Assert.True(File.Exists(_dir + "/ran"));
            Assert.Contains(">1<", Policy);

            // With the policy already off, it stays off after the program ends.
            File.WriteAllText(Key + "/values.xml", Policy.Replace(">1<", ">0<"));
            Assert.Equal(0, Launch(Child));
            Assert.Contains(">0<", Policy);
        }

        [Fact]
        public void PathThatIsNoFileStartsNothingAndPolicyEndsOn()
        {
            Assert.Equal(0, Launch(_dir + "/none"));
            Assert.Contains(">1<", Policy);
        }

        [Fact]
        public void WithoutPolicyKeyProgramStillRunsAndNoKeyIsMade()
        {
            Directory.Delete(Key, true);
            Assert.Equal(0, Launch(Child));
            Assert.True(File.Exists(_dir + "/ran"));
            Assert.False(Directory.Exists(Key));
        }

        [Fact]
        public void NoArgumentShowsUsageAndChangesNothing()
        {
            var policy = Policy;
            Assert.Equal(0, Launch("", true));
            Assert.Equal(policy, Policy);
        }

        [Fact]
        public void NonAdministratorIsRefusedAndNothingStarts()
        {
            var policy = Policy;
            Assert.Equal(0, Launch(Child, true, "setpriv --reuid=nobody --regid=nogroup --clear-groups"));
            Assert.False(File.Exists(_dir + "/ran"));
            Assert.Equal(policy, Policy);
        }
    }
}
