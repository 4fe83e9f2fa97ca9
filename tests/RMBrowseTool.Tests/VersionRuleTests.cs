/*
 * Checks the model and firmware version rules by calling the static checks with sample model names
 * and version strings.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RMBrowseTool.Tests
{
    public class VersionRuleTests
    {
        [Fact]
        public void RmTtHasWebUIOnlyFromV120AndOtherModelsByList()
        {
            Assert.False(BrowseManager.HasWebUI("RM-TT", "V1.1.9"));
            Assert.True(BrowseManager.HasWebUI("RM-TT", "V1.2.0"));
            Assert.True(BrowseManager.HasWebUI("RM-CG", "V1.0.0"));
            Assert.False(BrowseManager.HasWebUI("VXL1-16P", "2.5"));
        }

        [Fact]
        public void DanteIsSentFromVersion25()
        {
            // The boundary lies at 2.5: "2.5" and "V3.0" pass, while "2.4.9" and "2" do not.
            Assert.True(Utility.IsSendDante("2.5"));
            Assert.True(Utility.IsSendDante("V3.0"));
            Assert.False(Utility.IsSendDante("2.4.9"));
            Assert.False(Utility.IsSendDante("2"));
            Assert.True(Utility.IsUnder2_5(""));
        }
    }
}
