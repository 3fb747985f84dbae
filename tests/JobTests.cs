using InfernoSkinFix.Example;
using Xunit;

namespace InfernoSkinFix.Tests
{
    public class JobTests : PluginTest
    {
        [Fact]
        public void StartLogsVersionsAndInstallsRepairs()
        {
            Load();
            Assert.Matches(@"\[Info   :InfernoSkinFix\] InfernoSkinFix 0\.2\.1 build=\S+ sha256=[0-9A-F]{64} with Inferno 1\.7\.8 \(InfernoSkinMod 1\.0\.3\)", Log);
            Assert.Contains("Inferno compatibility: ready", Log);
        }
    }
}
