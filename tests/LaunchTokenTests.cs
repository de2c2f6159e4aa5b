/*
 * Checks the shape of launch tokens and content seeds: 16 and 64 lowercase hex characters. The
 * token must change with the release, and the seed with the manifest seal.
 */
using Xunit;

namespace JalviRen.Tests
{
    public class LaunchTokenTests
    {
        [Fact]
        public void TokenFollowsTheReleaseAndSeedTheSeal()
        {
            string token = LaunchToken.For(2);
            Assert.Matches("^[0-9a-f]{16}$", token);
            Assert.NotEqual(token, LaunchToken.For(3));

            string seed = LaunchToken.ContentSeed(new ReleaseManifest { Release = 2, Seal = "a" });
            Assert.Matches("^[0-9a-f]{64}$", seed);
            Assert.NotEqual(seed, LaunchToken.ContentSeed(new ReleaseManifest { Release = 2, Seal = "b" }));
        }
    }
}
