/*
 * Runs one plugin lifecycle through the test host: starting must enable assets, bind config,
 * install patches under the plugin id and log; stopping must undo each of these.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace PeakWinterEvent.Tests;

public class StartTests
{
    [Fact]
    public void AwakeBindsPatchesAndLogsThenOnDestroyUnpatches()
    {
        var plugin = Host.Start();
        Assert.True(WinterAssets.CanApply);
        Assert.Equal(16, plugin.Config.Keys.Count(k => k.Section == "Hosting"));
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(WinterPlugin.Id));
        // Lines before Host.Logged are skipped, so log output from earlier tests cannot satisfy
        // this check.
        Assert.Contains(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("Winter event enabled."));
        Host.Stop();
        Assert.False(WinterAssets.CanApply);
        Assert.Empty(StandIn.Engine.Exceptions);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(WinterPlugin.Id));
    }
}
