/*
 * Checks that the start log reports the plugin as loaded with no failure, and that ro_job shows
 * the job level.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithEveryPatchAndItsCommands()
    {
        string log = World.StartLog;
        Assert.Contains("Ragnarok RPG 0.12.2 loaded", log);
        Assert.DoesNotContain("failed", log);
        Assert.Contains("Job Lv", World.Type("ro_job"));
    }
}
