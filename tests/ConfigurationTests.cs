using System.IO;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.runtime.implementation;
using Xunit;

namespace Nwbc.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ValuesComeFromTheFileAndAChangedValueOutlivesARestart()
        {
            File.WriteAllText(Path.Combine(TestEnvironment.ConfigFolder, NwbcConfiguration.FileName),
                "<configuration><property name=\"ALLOW_NAVIGATION_TO_OTHER_SYSTEMS\" value=\"False\" readonly=\"true\"/></configuration>");
            NwbcConfiguration.Reset();

            NwbcConfiguration started = NwbcConfiguration.Instance;
            Assert.False(started.GetSinglePropertyValue<bool>(CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS));
            Assert.True(started.GetSingleProperty(CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS).IsReadOnly);
            Assert.True((bool)started.GetSinglePropertyValue(CfgEnums.SEARCH_DO_REMOTE_LOOKUP));

            // the administrator's value stays; the user's change is written
            started.SetSinglePropertyValue(CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS, true, true);
            NwbcConfig.INSTANCE.SetSinglePropertyValue(CfgEnums.LAST_USED_SYSTEM_ID, "4711", true);
            NwbcConfiguration.Reset();

            Assert.Equal("4711", NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.LAST_USED_SYSTEM_ID));
            Assert.False(NwbcConfiguration.Instance.GetSinglePropertyValue<bool>(CfgEnums.ALLOW_NAVIGATION_TO_OTHER_SYSTEMS));
            File.Delete(Path.Combine(TestEnvironment.ConfigFolder, NwbcConfiguration.FileName));
            NwbcConfiguration.Reset();
        }
    }
}
