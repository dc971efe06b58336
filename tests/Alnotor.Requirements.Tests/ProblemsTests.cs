/*
 * The problem lists the fixer builds for a database and the firewall problem, with stubs/netsh on PATH
 * keeping the rules in a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure;
using Alnotor.Requirements.Problems;
using Xunit;

namespace Alnotor.Requirements.Tests
{
    public class ProblemsTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "req-" + Guid.NewGuid().ToString("N"));

        public ProblemsTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        [Fact]
        public void NewAndRemoteDatabasesGoThroughTheFixerWithoutServerPorts()
        {
            // a new database: the manager runs the fixer before its Settings.xml is saved
            var created = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "new", Folder = Path.Combine(work, "new"), AppId = "app" };
            var remote = new AppInstance { Id = Guid.NewGuid().ToString(), Name = "remote", Folder = Path.Combine(work, "remote"), AppId = "app" };
            AppInstanceSettings.SaveSettings(new AppInstanceSettings { Mode = AppInstanceMode.Client, MSServerAddress = "http://server:10503/" }, remote.Folder);

            foreach (AppInstance app in new[] { created, remote })
            {
                var problems = ProblemsFactory.GetAppProblemsFromXmlApp(AppsManager.SaveObjectToString(app));

                Assert.Contains(problems, p => p.Name == "Доступ к рабочей папке базы");
                Assert.DoesNotContain(problems, p => p.Name.StartsWith("Проверка порта"));
            }
        }

        [Fact]
        public void FirewallRuleIsAddedOnceAndThenFound()
        {
            string rules = Path.Combine(work, "rules.txt");
            string path = Environment.GetEnvironmentVariable("PATH");
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rules);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                var problem = new FirewallProblem("Склад_1", 18503, FirewallProblem.PortType.DataServer);
                Assert.NotEmpty(problem.Check(null).Errors);

                problem.Fix(null);
                problem.Fix(null);

                Assert.Single(File.ReadAllLines(rules));
                Assert.Empty(problem.Check(null).Errors);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NETSH_RULES_FILE", null);
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
