/*
 * Checks the anvil purchase totals and record matching, and an append-only prophecy evidence file
 * that must be able to reopen everything it accepts. Each evidence test writes under its own new
 * temporary folder and deletes it afterwards.
 */
using System;
using System.IO;
using Beyond.Plugin.Integration;
using Xunit;

namespace Beyond.Tests.Plugin;

public class IntegrationRulesTests
{
    [Fact]
    public void AnvilPurchasesStayWithinTheCapsAndRecordsMustAgree()
    {
        // At 100, 100 and 10000 the call succeeds with quantity 10000 and total 1000000. Passing
        // 200 against 100, 101 in the first place, or an int.MaxValue quantity is refused, and
        // quantity is 0 after the refusal.
        Assert.True(PrivateAnvilPurchasePolicy.Totals(100, 100, 10000, out int quantity, out int total));
        Assert.Equal(10000, quantity);
        Assert.Equal(1000000, total);
        Assert.False(PrivateAnvilPurchasePolicy.Totals(100, 200, 1, out quantity, out _));
        Assert.Equal(0, quantity);
        Assert.False(PrivateAnvilPurchasePolicy.Totals(101, 1, 1, out _, out _));
        Assert.False(PrivateAnvilPurchasePolicy.Totals(2, 1, int.MaxValue, out _, out _));
        // (30, 15, 10, 5) matches. Changing 15 to 16 or 30 to 35, or putting 0 in the third place,
        // breaks the match.
        Assert.True(PrivateAnvilPurchasePolicy.Matches(30, 15, 10, 5));
        Assert.False(PrivateAnvilPurchasePolicy.Matches(30, 16, 10, 5));
        Assert.False(PrivateAnvilPurchasePolicy.Matches(35, 15, 10, 5));
        Assert.False(PrivateAnvilPurchasePolicy.Matches(30, 15, 0, 5));
    }

    [Fact]
    public void ProphecyEvidenceRefusesABodyItCouldNotReopen()
    {
        string path = Path.Combine(Path.GetTempPath(), "beyond-evidence-" + Guid.NewGuid().ToString("N"), "ledger.jsonl");
        using (var evidence = new ProphecyEvidence(path))
        {
            evidence.Append("init", 1);
            // A 14100-character body throws and is not kept, so reopening the file finds only the
            // init record.
            Assert.Throws<InvalidDataException>(() => evidence.Append("note", new string('a', 14100)));
        }
        using (var reopened = new ProphecyEvidence(path)) Assert.Single(reopened.Records);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void ProphecyEvidenceCheckpointCanBeginAgainAfterARefusedOne()
    {
        string path = Path.Combine(Path.GetTempPath(), "beyond-evidence-" + Guid.NewGuid().ToString("N"), "ledger.jsonl");
        using (var evidence = new ProphecyEvidence(path))
        {
            evidence.Append("init", 1);
            // An empty checkpoint throws, yet a valid checkpoint can still begin afterwards,
            // bringing RecordCount to 3 after the init append.
            Assert.Throws<InvalidDataException>(() => evidence.Checkpoint(Array.Empty<ProphecyEvidence.Record>()));
            evidence.Checkpoint(new[] { ProphecyEvidence.Entry("init", 1) });
            Assert.Equal(3, evidence.RecordCount);
        }
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
