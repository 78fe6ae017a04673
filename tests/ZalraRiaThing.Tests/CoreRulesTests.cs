/*
 * Checks three rules that need no running world: CommandParser turns an argument array into a kind
 * plus text, AdminCheck.Decide returns a Verdict for an action and the requester's facts, and
 * ModerationLedger round-trips through Save and Load.
 */
using System;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Moderation;
using Xunit;

namespace ZalraRia.Thing.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ParserAnswersUsageAndUnknownVerbs()
    {
        // A minutes value that is not a number gives Usage with the command's syntax, and an
        // unrecognised verb gives Unknown carrying that verb.
        var bad = CommandParser.Parse(["shutdown", "soon"]);
        Assert.Equal((CommandKind.Usage, "thing shutdown <minutes 1 to 120>"), (bad.Kind, bad.Text));
        Assert.Equal((CommandKind.Unknown, "frobnicate"), (CommandParser.Parse(["frobnicate"]).Kind, CommandParser.Parse(["frobnicate"]).Text));
    }

    [Fact]
    public void AdminCheckGrantsAdminsAndRefusesClients()
    {
        var rules = ServerRules.Defaults;
        // Under the default rules the same Kick is allowed for ThingRole.Host but answered
        // NoOtherPlayers for ThingRole.Client.
        Assert.Equal(Verdict.Allowed, AdminCheck.Decide(ThingAction.Kick, new RequestFacts(ThingRole.Host, false, true, false), rules));
        Assert.Equal(Verdict.NoOtherPlayers, AdminCheck.Decide(ThingAction.Kick, new RequestFacts(ThingRole.Client, true, true, false), rules));
    }

    [Fact]
    public void LedgerSurvivesItsFileForm()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var ledger = new ModerationLedger();
        var admin = new Actor("host", "Host");
        ledger.Ban(new Actor("76561190000000001", "Erik"), admin, "griefing", now, TimeSpan.FromHours(2));
        ledger.Mute(new Actor("76561190000000002", "Sven"), admin, "spam", now, null);
        ledger.Warn(new Actor("76561190000000002", "Sven"), admin, "language", now);
        // Load reports unparsable lines in skipped. The two-hour ban still holds one hour after
        // noon and has lifted at three, while the mute with a null duration holds a year on.
        var loaded = ModerationLedger.Load(ledger.Save(), out int skipped);
        Assert.Equal(0, skipped);
        Assert.True(loaded.IsBanned("76561190000000001", now.AddHours(1)));
        Assert.False(loaded.IsBanned("76561190000000001", now.AddHours(3)));
        Assert.True(loaded.IsMuted("76561190000000002", now.AddYears(1)));
        Assert.Equal("language", Assert.Single(loaded.WarningsFor("76561190000000002")).Reason);
    }
}
