using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Returns the given names whose commands are visible, in the order given.
        /// </summary>
        private static string[] Visible(Host host, params string[] names) =>
            names.Where(n => host.Command(n).Visible).ToArray();

        private static readonly string[] Group1 = { "RegCommand", "ActCommand", "OSCommand", "OSImport", "OSExport", "OSBlacklist" };

        [Fact]
        public void RibbonFollowsTheLicenceFile()
        {
            string folder;
            using (var host = new Host())
            {
                folder = host.Folder;
                var tab = host.Window.Modules.Single().Tabs.Single();
                // The single tab holds two groups, six commands then two, in that order.
                Assert.Equal(new[] { 6, 2 }, tab.Groups.Select(g => g.Commands.Count));
                // Before registration only RegCommand of the first group is shown.
                Assert.Equal(new[] { "RegCommand" }, Visible(host, Group1));

                host.Register();

                Assert.Equal(new[] { "ActCommand", "OSCommand" }, Visible(host, Group1));
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", host.Command("ActCommand").Caption);
                Assert.True(host.Command("OSCommand").Enabled);
            }

            // A line that does not decrypt leaves only the registration.
            File.WriteAllText(Path.Combine(folder, "users", "demo", "OptiServer.lic"), "kein Schlüssel\n");
            // The same folder, so this load reads the licence file just overwritten.
            using (var host = new Host(folder))
                Assert.Equal(new[] { "RegCommand" }, Visible(host, Group1));
        }
    }
}
