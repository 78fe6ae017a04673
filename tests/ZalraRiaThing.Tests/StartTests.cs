/*
 * Checks that the plugin answers `thing status` with its bans, mutes and warnings counts.
 */
using Xunit;

namespace ZalraRia.Thing.Tests;

public class StartTests
{
    [Fact]
    public void ThingStartsTheWayTheExampleDoesAndAnswersStatus()
    {
        Assert.Contains(World.Host.Run("thing status"), line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^Bans: \d+ \(\d+ timed\)\. Mutes: \d+\. Warnings: \d+\.$"));
    }
}
