/*
 * Checks the Auric encounter rules of the Conclave. The helper slots must cover exactly the range
 * from the original adults up to the legacy slot count, and none of them may be primary. An
 * adult-only slot list must be extended to the full slot count. An elite must raise call flags
 * only while engaged.
 */
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class ConclaveTests
{
    [Fact]
    public void AuricHelpersFillEverySlotBetweenTheAdultRanges()
    {
        Assert.Equal(AuricEncounterRules.LegacySlotCount - AuricEncounterRules.OriginalAdults, AuricEncounterRules.Helpers.Length);
        for (int slot = AuricEncounterRules.OriginalAdults; slot < AuricEncounterRules.LegacySlotCount; slot++)
        {
            Assert.Equal(slot, AuricEncounterRules.ForHelper(slot).Slot);
            Assert.False(AuricEncounterRules.Primary(slot));
        }
        Assert.True(AuricEncounterRules.Primary(AuricEncounterRules.LegacySlotCount));
    }

    [Fact]
    public void AnAdultOnlyCatalogueIsExtendedToTheFullCatalogue()
    {
        var slots = new System.Collections.Generic.List<RealmSpawnSlot>();
        for (int slot = 0; slot < AuricEncounterRules.OriginalAdults; slot++) slots.Add(new RealmSpawnSlot { slot = slot });
        AuricEncounterRules.AppendSlots(slots);
        Assert.Equal(AuricEncounterRules.SlotCount, slots.Count);
    }

    [Fact]
    public void OnlyAnEngagedEliteCallsForHelpers()
    {
        // Engaged at 80 of 100 health, only Ambush is expected; at 40 of 100, HalfHealth is added.
        // Disengaged, or with NaN health, the elite calls nothing.
        Assert.Equal(AuricEncounterRules.Ambush, AuricEncounterRules.Calls(ConclaveKind.Archon, 0, true, 80, 100));
        Assert.Equal(AuricEncounterRules.Ambush | AuricEncounterRules.HalfHealth, AuricEncounterRules.Calls(ConclaveKind.Archon, 0, true, 40, 100));
        Assert.Equal(0, AuricEncounterRules.Calls(ConclaveKind.Archon, 0, false, 40, 100));
        Assert.Equal(0, AuricEncounterRules.Calls(ConclaveKind.Archon, 0, true, float.NaN, 100));
    }
}
