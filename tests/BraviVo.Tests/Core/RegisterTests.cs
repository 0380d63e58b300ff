/*
 * Tests for the register rules: how days left map onto status bands, how expiry notices are picked
 * once per threshold and start over on renewal, and how a card reading is matched against stored
 * records. Every record comes from one helper with the same fixed fields, so only the id, end
 * date, serial and holder differ between cases.
 */
using BraviVo.Core;
using Xunit;

namespace BraviVo.Tests.Core;

public class RegisterTests
{
    private static readonly DateOnly Today = new(2026, 3, 10);

    /// <summary>
    /// Every record is RegisterKind.Nes with the same issuer and source, so Match results depend
    /// only on the serial and holder values.
    /// </summary>
    private static RegisterRecord Record(string id, DateOnly until, string serial = "s", string holder = "h") =>
        new(id, "Firma", "vkn", RegisterKind.Nes, "kamusm", serial, holder, until, "Ali", 0, RegisterSource.Manual,
            null, null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Days_left_and_status_follow_the_thresholds()
    {
        var t = RegisterThresholds.Default;
        // March 13 minus March 10 gives 3 whole days.
        Assert.Equal(3, RegisterRules.DaysLeft(new DateOnly(2026, 3, 13), Today));
        // Both band edges are inclusive: -1 is expired, 0 through UrgentDays is urgent, and the
        // first day after each limit falls into the next band.
        Assert.Equal(RegisterStatus.Doldu, RegisterRules.Status(-1, t));
        Assert.Equal(RegisterStatus.Acil, RegisterRules.Status(0, t));
        Assert.Equal(RegisterStatus.Acil, RegisterRules.Status(t.UrgentDays, t));
        Assert.Equal(RegisterStatus.Yaklasiyor, RegisterRules.Status(t.UrgentDays + 1, t));
        Assert.Equal(RegisterStatus.Gecerli, RegisterRules.Status(t.ApproachingDays + 1, t));
        // Midnight in Turkey is still the previous day in UTC.
        Assert.Equal(new DateOnly(2026, 3, 10), RegisterRules.TurkeyDate(new DateTimeOffset(2026, 3, 9, 21, 30, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void Reminders_come_once_per_threshold_and_again_after_renewal()
    {
        var t = RegisterThresholds.Default;
        var soon = Record("a", Today.AddDays(5));
        var expired = Record("b", Today.AddDays(-2));
        var far = Record("c", Today.AddDays(200));
        // The 200-day record gets no notice. The expired one is listed before the 5-day one even
        // though it was passed second.
        var due = RegisterRules.DueNotices([soon, expired, far], Today, t, []);
        Assert.Equal(["b", "a"], due.Select(d => d.Record.Id));
        // A record with 5 days left is reported against the 7-day threshold.
        Assert.Equal(7, due[1].Threshold);
        Assert.Equal("1 sertifikanın süresi doldu. 1 sertifikanın süresi 7 gün içinde doluyor.", RegisterRules.NoticeText(due));

        // Marks turns the sent notices into what DueNotices takes as its last argument. With those
        // marks, the same records on the same day give nothing.
        var marks = RegisterRules.Marks(due);
        Assert.Empty(RegisterRules.DueNotices([soon, expired], Today, t, marks));
        // A tighter threshold is asked again; a renewed end date starts over.
        Assert.Single(RegisterRules.DueNotices([soon], Today.AddDays(4), t, marks));
        // Moving ValidUntil from 5 to 6 days out makes the old mark stop applying, even though the
        // 7-day threshold is unchanged.
        Assert.Single(RegisterRules.DueNotices([soon with { ValidUntil = Today.AddDays(6) }], Today, t, marks));
        // With nothing due there is no text at all: the result is null, not an empty string.
        Assert.Null(RegisterRules.NoticeText([]));
    }

    [Fact]
    public void A_card_is_known_by_serial_and_a_renewal_by_holder()
    {
        var old = Record("a", Today.AddDays(10), serial: "s1", holder: "h1");
        var card = new RegisterCardReading(RegisterKind.Nes, "kamusm", "s1", "h1", Today.AddDays(700));
        Assert.Equal(CardMatchKind.Known, RegisterRules.Match(card, [old]).Kind);
        // Same holder with a new serial counts as a renewal. With neither value matching, the card
        // is new.
        Assert.Equal(CardMatchKind.Renewal, RegisterRules.Match(card with { SerialHash = "s2" }, [old]).Kind);
        Assert.Equal(CardMatchKind.New, RegisterRules.Match(card with { SerialHash = "s2", HolderHash = "h9" }, [old]).Kind);
        // A Kep reading against these records throws instead of being reported as New.
        Assert.Throws<ArgumentException>(() => RegisterRules.Match(card with { Kind = RegisterKind.Kep }, [old]));
    }
}
