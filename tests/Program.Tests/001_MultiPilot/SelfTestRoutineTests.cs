namespace Program.Tests.MultiPilot;

/// <summary>The probe's own self-test routines; each returns 0 when all its cases pass.</summary>
public class SelfTestRoutineTests
{
    [Fact]
    public void CursorExactSeedProtocolSelfTestPasses() => Assert.Equal(0, CursorExactSeedProtocol.RunSelfTest());

    [Fact]
    public void InventoryCardArrivalDetectorSelfTestPasses() => Assert.Equal(0, InventoryCardArrivalDetector.RunSelfTest());

    [Fact]
    public void InventorySelectionFailurePolicySelfTestPasses() => Assert.Equal(0, InventorySelectionFailurePolicy.RunSelfTest());

    [Fact]
    public void CurrentLootCardReaderTestsPass() => Assert.Equal(0, CurrentLootCardReaderTests.Run());

    [Fact]
    public void CurrentInventoryUiReaderTestsPass() => Assert.Equal(0, CurrentInventoryUiReaderTests.Run());

    [Fact]
    public void CampaignLandmarksSelfTestPasses() => Assert.Equal(0, CampaignLandmarks.SelfTest());

    [Fact]
    public void StrictInventoryChainResolverSelfTestPasses() => Assert.Equal(0, StrictInventoryChainResolver.RunSelfTest());

    [Fact]
    public void InventoryFeedDecoderSelfTestPasses() => Assert.Equal(0, InventoryFeedDecoder.RunSelfTest());
}
