/*
 * Runs the program three times against its own configuration folder. An options file that marks
 * LAST_USED_SYSTEM_ID readonly must not get the DEV id written into it. A plain options file must
 * get that id and keep it across a restart.
 */
using System.IO;
using com.sap.nw.nwbc.config;
using Xunit;

namespace Nwbc.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void AnAdministratorsValueStaysAndAChangedValueOutlivesARestart()
        {
            string config = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "restarted")).FullName;
            string options = Path.Combine(config, NwbcConfiguration.FileName);
            File.WriteAllText(options, "<configuration><property name='LAST_USED_SYSTEM_ID' value='none' readonly='true'/></configuration>");
            TestSystem.WriteLandscape(config);

            Assert.Contains("Logged on to DEV", TestSystem.RunProgram(config, "DEV", "demo\nwelcome\n", 30000));
            Assert.DoesNotContain(TestSystem.DevGuid, File.ReadAllText(options));

            File.WriteAllText(options, "<configuration/>");
            TestSystem.RunProgram(config, "DEV", "demo\nwelcome\n", 30000);
            Assert.Contains(TestSystem.DevGuid, File.ReadAllText(options));
            // With an empty system name the run still logs on to DEV, through the id the previous
            // run stored in the options file.
            Assert.Contains("Logged on to DEV", TestSystem.RunProgram(config, "", "demo\nwelcome\n", 30000));
        }
    }
}
