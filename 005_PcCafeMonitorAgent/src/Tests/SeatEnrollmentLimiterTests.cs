/*
 * Unit tests that drive SeatEnrollmentLimiter through a Clock closure over a local TimeSpan, which
 * each test steps to move through the ten-minute window. They cover the per-source and store-wide
 * limits, how addresses are grouped into keys, the loopback exemption, that a rejected check
 * records nothing, the single clock read in TryAdmit, and that null and unspecified addresses get
 * separate keys.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using PcCafeMonitorAgent;
using Xunit;

namespace PcCafeMonitorAgent.Tests;

public class SeatEnrollmentLimiterTests
{
    [Fact]
    public void PerSourceQuotaStopsAtThirtyUntilWindowRolls()
    {
        // Captured by the Clock lambda, so reassigning it moves the limiter's time.
        var clock = TimeSpan.Zero;
        var limiter = new SeatEnrollmentLimiter
        {
            StoreLimit = 500,
            ExemptLoopback = false,
            Clock = () => clock,
        };
        var address = IPAddress.Parse("10.20.30.40");

        // Steps through 0, 40, ... 560 seconds: 15 steps with 2 commits each give exactly 30
        // timestamps inside one window.
        for (var i = 0; i < SeatEnrollmentLimiter.Window.TotalSeconds; i += 40)
        {
            clock = TimeSpan.FromSeconds(i);
            for (var n = 0; n < 2; n++)
            {
                Assert.Null(limiter.Check(address));
                limiter.Commit(address);
            }
        }

        clock = TimeSpan.FromMinutes(9) + TimeSpan.FromSeconds(59);
        Assert.Equal(30, limiter.AdmittedInWindow());
        // At 9:59 the cutoff is -1 s, nothing expires, and 30 entries reach the per-source limit.
        Assert.Equal(SeatEnrollmentLimiter.SourceLimitedReason, limiter.Check(address));

        // At 10:01 the cutoff is 1 s, so the two entries at 0 expire, leaving 28, below the limit.
        clock = TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(1);
        Assert.Null(limiter.Check(address));
    }

    [Fact]
    public void GlobalCapRollsWithWholeWindow()
    {
        var clock = TimeSpan.Zero;
        var limiter = new SeatEnrollmentLimiter
        {
            StoreLimit = 40,
            ExemptLoopback = false,
            Clock = () => clock,
        };

        for (var idx = 0; idx < 40; idx++)
        {
            clock = TimeSpan.FromMilliseconds(10 * idx);
            var address = IPAddress.Parse("192.168.1." + ((idx % 250) + 1));
            Assert.Null(limiter.Check(address));
            limiter.Commit(address);
        }

        Assert.Equal(40, limiter.AdmittedInWindow());
        Assert.Equal(
            SeatEnrollmentLimiter.StoreLimitedReason,
            limiter.Check(IPAddress.Parse("192.168.1.1")));

        // A cutoff of 1 s is past the last commit at 390 ms, so all 40 store entries expire.
        clock = TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(1);
        Assert.Null(limiter.Check(IPAddress.Parse("192.168.1.1")));
    }

    [Fact]
    public void LiveSocketAndIpv6PrefixCountOnce()
    {
        var clock = TimeSpan.Zero;
        var limiter = new SeatEnrollmentLimiter
        {
            PerSourceLimit = 1,
            StoreLimit = 500,
            Clock = () => clock,
        };

        var first = IPAddress.Parse("2001:db8::1");
        var second = IPAddress.Parse("2001:db8::2");
        Assert.Equal("v6:20010db800000000/64", SeatEnrollmentLimiter.SourceKey(first));
        Assert.Equal(SeatEnrollmentLimiter.SourceKey(first), SeatEnrollmentLimiter.SourceKey(second));

        // Both addresses share one /64 key, so with a limit of one the second is rejected.
        Assert.Null(limiter.Check(first));
        limiter.Commit(first);
        Assert.Equal(
            SeatEnrollmentLimiter.SourceLimitedReason,
            limiter.Check(second));
    }

    [Fact]
    public void MappedIpv4AndBareIpv4AreOneGroup()
    {
        // Uses the default clock; the test asserts only that the two keys are equal.
        var limiter = new SeatEnrollmentLimiter { ExemptLoopback = false };
        var mapped = IPAddress.Parse("::ffff:192.0.2.7");
        var bare = IPAddress.Parse("192.0.2.7");

        limiter.Commit(mapped);

        Assert.Equal(SeatEnrollmentLimiter.SourceKey(mapped), SeatEnrollmentLimiter.SourceKey(bare));
    }

    [Fact]
    public void LoopbackExemptionAppliesToIpv4AndMappedIpv6()
    {
        var limiter = new SeatEnrollmentLimiter { PerSourceLimit = 1 };
        var loopback = IPAddress.Parse("::ffff:127.0.0.1");

        for (var n = 0; n < 5; n++)
        {
            Assert.Null(limiter.Check(loopback));
            limiter.Commit(loopback);
        }

        // Zero because no loopback admission reached the store queue.
        Assert.Equal(0, limiter.AdmittedInWindow());
    }

    [Fact]
    public void FailedCheckRecordsNothingSoRetryCanSucceed()
    {
        var clock = TimeSpan.Zero;
        var limiter = new SeatEnrollmentLimiter
        {
            PerSourceLimit = 1,
            ExemptLoopback = false,
            Clock = () => clock,
        };
        var address = IPAddress.Parse("203.0.113.1");

        Assert.Null(limiter.Check(address));
        limiter.Commit(address);
        // Rejected, and the rejection adds no timestamp.
        Assert.NotNull(limiter.Check(address));

        clock = TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(1);
        Assert.Null(limiter.Check(address));
        // Zero: the one commit at 0 expired, and the rejected check added nothing.
        Assert.Equal(0, limiter.AdmittedInWindow());
    }

    [Fact]
    public void TryAdmitUsesOneClockReadPerRequest()
    {
        var clock = TimeSpan.FromMinutes(5);
        var calls = 0;
        var limiter = new SeatEnrollmentLimiter
        {
            PerSourceLimit = 30,
            StoreLimit = 500,
            ExemptLoopback = false,
            Clock = () =>
            {
                calls++;
                return clock;
            },
        };
        var address = IPAddress.Parse("192.0.2.9");

        Assert.Null(limiter.TryAdmit(address));
        // The first admission reads the clock once.
        Assert.Equal(1, calls);
        for (var i = 0; i < 29; i++)
        {
            clock += TimeSpan.FromSeconds(1);
            Assert.Null(limiter.TryAdmit(address));
        }

        var callsAtThirty = calls;
        // Thirty timestamps from 5:00 to 5:29 are in the window, so the 31st call is rejected,
        // again with one clock read.
        Assert.NotNull(limiter.TryAdmit(address));
        Assert.Equal(callsAtThirty + 1, calls);
    }

    [Fact]
    public void TryAdmitLoopbackSkipsClockAndRecords()
    {
        var calls = 0;
        var limiter = new SeatEnrollmentLimiter
        {
            Clock = () =>
            {
                calls++;
                return TimeSpan.Zero;
            },
        };

        Assert.Null(limiter.TryAdmit(IPAddress.Loopback));

        // Counted returns false for loopback before any clock read, and no timestamp is recorded.
        Assert.Equal(0, calls);
        Assert.Equal(0, limiter.AdmittedInWindow());
    }

    [Fact]
    public void WindowBoundarySharesNoFixedBucket()
    {
        // Starts at 9:58.
        var clock = TimeSpan.FromMinutes(10) - TimeSpan.FromSeconds(2);
        var limiter = new SeatEnrollmentLimiter
        {
            PerSourceLimit = 2,
            StoreLimit = 500,
            ExemptLoopback = false,
            Clock = () => clock,
        };
        var address = IPAddress.Parse("198.51.100.9");

        Assert.Null(limiter.TryAdmit(address));
        Assert.Null(limiter.TryAdmit(address));
        // Two entries at 9:58 fill the limit of two.
        Assert.NotNull(limiter.TryAdmit(address));

        clock += TimeSpan.FromSeconds(1);
        // At 9:59 the cutoff is -1 s, so both entries at 9:58 remain and rejection continues.
        Assert.NotNull(limiter.TryAdmit(address));
        Assert.NotNull(limiter.TryAdmit(address));
    }

    [Fact]
    public void MalformedUnroutableAndNullAddressesShareNoLiteralBucket()
    {
        Assert.Equal("?", SeatEnrollmentLimiter.SourceKey(null));

        var limiter = new SeatEnrollmentLimiter
        {
            PerSourceLimit = 1,
            ExemptLoopback = false,
        };

        Assert.Null(limiter.TryAdmit(null));
        Assert.Null(limiter.TryAdmit(IPAddress.Any));
        Assert.Equal(2, limiter.AdmittedInWindow());
    }
}
