/*
 * Runs FirewallUtil.exe inside the test process with a user's command line, then reads back, one
 * rule per line, the file named by NETSH_RULES_FILE that the netsh in the stubs folder writes. The
 * constructor gives each test a fresh empty rules file and puts the stubs folder first on PATH;
 * Dispose deletes the file.
 */
using System;
using System.IO;
using Xunit;

namespace Alnotor.Tests
{
    // FirewallUtil.exe as a user runs it, with stubs/netsh on PATH keeping the rules in a temporary file.
    public class FirewallUtilTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file empty, so a run that adds no rule reads zero lines.
        /// </summary>
        private readonly string rulesFile = Path.GetTempFileName();

        public FirewallUtilTests()
        {
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rulesFile);
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide and a new instance is built per test, so this check keeps PATH
            // from growing by one entry per test.
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }

        public void Dispose()
        {
            File.Delete(rulesFile);
        }

        private string[] Run(params string[] args)
        {
            // ExecuteAssembly runs the program's entry point in this AppDomain and returns when it
            // ends; the rules file is read only after that.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirewallUtil.exe"), args);
            return File.ReadAllLines(rulesFile);
        }

        [Fact]
        public void AllowOpensDataServerPortForProgram()
        {
            var rules = Run("allow", "8080", "/srv/app/server.exe");
            var rule = Assert.Single(rules);
            Assert.Contains("name=MobileSMARTS_DataServer_8080\t", rule);
            Assert.Contains("protocol=TCP\tlocalport=8080\tprogram=/srv/app/server.exe", rule);
        }

        [Fact]
        public void AllowWithUdpPortAlsoOpensPrintServerPorts()
        {
            var rules = Run("allow", "8080", "/srv/app/server.exe", "8081");
            // The result is a data server rule plus a TCP and a UDP print server rule.
            Assert.Equal(3, rules.Length);
            Assert.Contains(rules, r => r.Contains("name=MobileSMARTS_PrintServer_8080\t") && r.Contains("protocol=TCP\tlocalport=8080\t"));
            Assert.Contains(rules, r => r.Contains("name=MobileSMARTS_PrintServer_8080\t") && r.Contains("protocol=UDP\tlocalport=8081\t"));
        }

        [Fact]
        public void RemoveWithPrintServerDeletesAllItsRules()
        {
            Run("allow", "8080", "/srv/app/server.exe", "8081");
            Run("allow", "9090", "/srv/other/server.exe");
            // Removing port 8080 with printserver deletes all three of its rules, leaving only the
            // 9090 data server rule.
            var rules = Run("remove", "8080", "printserver");
            Assert.Contains("name=MobileSMARTS_DataServer_9090\t", Assert.Single(rules));
        }

        [Fact]
        public void AllowWithTooFewArgumentsChangesNothing()
        {
            Assert.Empty(Run("allow", "8080"));
        }
    }
}
