/*
 * Tests the VNC RFB handshake, message framing and rectangle parsing with Tight extensions, along
 * with RF remote planning for ceiling fans, HVAC draft rebasing, IoT fan-mode commands, kiosk cash
 * events, and order payment, grouped card payment and stock policies. RFB tests connect a real
 * loopback TCP pair, or feed an in-memory stream through RfbInput, and check that each reader
 * consumes exactly its own bytes. The other tests build records through small helpers and assert
 * what the static policies return.
 */
using System.Net;
using System.Net.Sockets;
using ElbeDex;
using Xunit;

public class DeviceRulesTests
{
    /// <summary>
    /// The pixel format used both by ServerInit and when sizing rectangle bodies.
    /// </summary>
    private static readonly byte[] PixelFormat32 = [32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0];

    /// <summary>
    /// Runs both sides of one handshake concurrently and returns each side's exception, if any,
    /// together with what the viewer received.
    /// </summary>
    private static async Task<(Exception? Server, Exception? Client, RfbServerInit? Init)> Handshake(string serverPassword, string clientPassword, RfbTightCapabilities upstream)
    {
        // Bounds a handshake that stalls waiting for bytes, so a protocol mismatch fails instead
        // of hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        // Connecting starts before accepting, so the accept can complete; the listener is stopped
        // once the single pair exists.
        var connect = client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var accepted = await listener.AcceptTcpClientAsync();
        await connect;
        listener.Stop();
        var hostStream = accepted.GetStream();
        var viewerStream = client.GetStream();
        var server = Record.ExceptionAsync(async () =>
        {
            // The server offers Tight and asserts that it was negotiated before writing
            // ServerInit.
            var tight = await VncRfbProtocol.ServerHandshakeAsync(new RfbInput(hostStream), hostStream, serverPassword, cts.Token, offerTight: true);
            Assert.True(tight);
            // Upstream capabilities are filtered before the viewer sees them.
            await VncRfbProtocol.WriteServerInitAsync(hostStream, new RfbServerInit(800, 600, PixelFormat32, "desk"u8.ToArray(), VncRfbProtocol.FilterForViewer(upstream)), cts.Token);
        });
        RfbServerInit? init = null;
        // Runs concurrently with the server task started above; awaiting that task afterwards
        // collects its exception.
        var clientError = await Record.ExceptionAsync(async () => init = await VncRfbProtocol.ClientHandshakeAsync(new RfbInput(viewerStream), viewerStream, clientPassword, cts.Token));
        return (await server, clientError, init);
    }

    [Fact]
    public async Task RfbTightHandshakeWithPasswordDeliversFilteredServerInit()
    {
        // Each list holds items the filter should keep and items it should drop.
        var upstream = new RfbTightCapabilities(
            [RfbCapability.Create(VncRfbProtocol.FtFileListReply, "TGHT", "FTS_LSDA"), RfbCapability.Create(0xFC00_0999, "TGHT", "UNKNOWN_")],
            [RfbCapability.Create(VncRfbProtocol.FtRenameRequest, "TGHT", "FTC_RNRQ")],
            [RfbCapability.Create(VncRfbProtocol.EncodingTight, "TGHT", "TIGHT___"), RfbCapability.Create(16, "TRDV", "ZRLE____"), RfbCapability.Create(unchecked((uint)-250), "TGHT", "JPEGQLVL")]);
        var (server, client, init) = await Handshake("secret", "secret", upstream);
        Assert.Null(server);
        Assert.Null(client);
        Assert.Equal((800, 600, "desk"), (init!.Width, init.Height, System.Text.Encoding.ASCII.GetString(init.Name)));
        // Of the server messages, only the file-list reply survives; the capability labelled
        // UNKNOWN_ is dropped.
        Assert.Equal([VncRfbProtocol.FtFileListReply], init.Tight!.ServerMessages.Select(c => c.Code));
        Assert.True(init.Tight.HasClientMessage(VncRfbProtocol.FtRenameRequest));
        // Tight and the JPEG quality level survive, and the ZRLE entry is filtered out.
        Assert.Equal([7, -250], init.Tight.Encodings.Select(c => (int)c.Code));
    }

    [Fact]
    public async Task RfbWrongPasswordFailsBothSidesWithReason()
    {
        // A mismatched password must fail on both ends instead of leaving one side waiting.
        var (server, client, _) = await Handshake("secret", "guess", RfbTightCapabilities.Empty);
        Assert.IsType<VncAuthenticationException>(server);
        Assert.Equal("Authentication failed.", Assert.IsType<VncAuthenticationException>(client).Message);
    }

    [Fact]
    public async Task RfbClientMessagesAreFramedAndBounded()
    {
        var bytes = new MemoryStream();
        bytes.Write(VncRfbProtocol.BuildSetEncodings([7, -250, 0]));
        bytes.Write([252, 0x00, 0x01, 0x15, 0, 0, 0, 3, (byte)'a', (byte)'/', (byte)'b', 0, 0, 0, 1, (byte)'c']);
        bytes.Write([6, 0, 0, 0, 0, 0, 0, 100]);
        bytes.Position = 0;
        var input = new RfbInput(bytes);
        var encodings = await VncRfbProtocol.ReadClientMessageAsync(input, 10, default);
        // Parsing returns the encodings in order, including the negative pseudo-encoding.
        Assert.Equal([7, -250, 0], VncRfbProtocol.ParseEncodings(encodings.Bytes));
        var rename = await VncRfbProtocol.ReadClientMessageAsync(input, 10, default);
        // The extension message is returned whole, 16 bytes including its type byte.
        Assert.Equal((VncRfbProtocol.FtRenameRequest, 16), (rename.ExtensionCode, rename.Bytes.Length));
        Assert.True(VncRfbProtocol.IsRelayableClientMessage(rename.ExtensionCode));
        // The cut-text message declares a 100-byte payload, above the limit of 10, so reading
        // throws.
        await Assert.ThrowsAsync<RfbProtocolException>(() => VncRfbProtocol.ReadClientMessageAsync(input, 10, default));
    }

    [Fact]
    public async Task RfbRectanglesConsumeExactlyTheirBodies()
    {
        var bytes = new MemoryStream();
        // A 20-pixel-wide rectangle splits into one 16-pixel tile and one 4-pixel tile.
        bytes.Write(VncRfbProtocol.BuildRectHeader(0, 0, 20, 10, VncRfbProtocol.EncodingHextile));
        bytes.WriteByte(1); bytes.Write(new byte[16 * 10 * 4]);           // raw 16x10 tile
        bytes.WriteByte(2 | 8 | 16); bytes.Write(new byte[4]); bytes.WriteByte(2); bytes.Write(new byte[2 * 6]); // 4x10 tile, 2 coloured subrects
        bytes.Write(VncRfbProtocol.BuildRectHeader(0, 0, 10, 5, VncRfbProtocol.EncodingTight));
        bytes.Write([0x00, 0x90, 0x01]); bytes.Write(new byte[144]);      // basic, compact length 144
        bytes.Write(VncRfbProtocol.BuildRectHeader(0, 0, 10, 5, VncRfbProtocol.EncodingTight));
        // Under Tight, data shorter than 12 bytes is sent without a length prefix, and the 10
        // bytes here fall below that.
        bytes.Write([0x40, 1, 1]); bytes.Write(new byte[2 * 3 + 10]);     // 2-colour palette, 10 bytes uncompressed
        // A sentinel byte after the three rectangles; reading it next proves none over- or
        // under-read.
        bytes.WriteByte(0xEE);
        bytes.Position = 0;
        var input = new RfbInput(bytes);
        var format = RfbPixelFormat.Parse(PixelFormat32);
        var sink = new MemoryStream();
        for (var i = 0; i < 3; i++) await VncRfbProtocol.ReadRectAsync(input, format, sink, 1 << 20, default);
        Assert.Equal(0xEE, await input.ReadByteAsync(default));
        // A raw 100×100 body at 4 bytes per pixel is 40000 bytes, far over the 1000-byte limit, so
        // reading throws before the body.
        var raw = new MemoryStream(VncRfbProtocol.BuildRectHeader(0, 0, 100, 100, VncRfbProtocol.EncodingRaw));
        await Assert.ThrowsAsync<RfbProtocolException>(() => VncRfbProtocol.ReadRectAsync(new RfbInput(raw), format, new MemoryStream(), 1000, default));
    }

    /// <summary>
    /// Builds a button whose label is its ID.
    /// </summary>
    private static RfRemoteButtonSnapshot Button(string id, string signal, int order, string condition, string guestAction = "") =>
        new(id, id, signal, order, OccupancyCondition: condition, GuestSeatControlAction: guestAction);

    /// <summary>
    /// Builds a ceiling-fan profile; running states whether the fan was last known to be running,
    /// and null means unknown.
    /// </summary>
    private static RfRemoteProfileSnapshot Fan(bool? running, params RfRemoteButtonSnapshot[] buttons) =>
        new("p1", "fan", "ceiling-fan", buttons.ToList(), "", "", CeilingFanIsRunning: running);

    [Fact]
    public void RfOccupancySequenceSendsMatchingThenAlwaysButtons()
    {
        var profile = Fan(null,
            Button("fan-on", "s1", 2, "Occupied"), Button("power-on", "s0", 0, "occupied"), Button("light-on", "", 1, "occupied"),
            Button("fan-light-off", "s3", 3, "occupied", "OFF"), Button("custom-1", "s4", 9, "always"), Button("power-off", "s5", 4, "empty"));
        // Occupied buttons are matched case-insensitively and sent in Order: light-on has no
        // signal and fan-light-off carries a guest action, so both are skipped, and the
        // always-button comes last.
        Assert.Equal(["power-on", "fan-on", "custom-1"], RfOccupancyTriggerPlanner.BuildSequence(profile, true).Select(b => b.ButtonId));
        // For an empty seat, the empty-condition button precedes the always-button.
        Assert.Equal(["power-off", "custom-1"], RfOccupancyTriggerPlanner.BuildSequence(profile, false).Select(b => b.ButtonId));
        // With no empty-condition button left, nothing is sent, not even the always-button.
        Assert.Empty(RfOccupancyTriggerPlanner.BuildSequence(profile with { Buttons = profile.Buttons.Where(b => b.ButtonId != "power-off").ToList() }, false));
    }

    [Fact]
    public void RfBaselineIsAdoptedOnlyWhenTheLastAssertedStateMatches()
    {
        var running = Fan(true);
        // A running fan cannot be adopted with fan-on and power-off buttons, but can be with a
        // custom button whose guest action is "on".
        Assert.False(RfOccupancyTriggerPlanner.CanAdoptBaselineWithoutTransmit(running, [Button("fan-on", "a", 0, ""), Button("power-off", "b", 1, "")]));
        Assert.True(RfOccupancyTriggerPlanner.CanAdoptBaselineWithoutTransmit(running, [Button("custom-1", "a", 0, "", "on")]));
        // In power mode, a power-off button alone is enough to adopt the baseline.
        Assert.True(RfOccupancyTriggerPlanner.CanAdoptBaselineWithoutTransmit(running with { Mode = "power" }, [Button("power-off", "b", 0, "")]));
    }

    [Fact]
    public void RfModeSwitchKeepsLearnedButtonsAndEachExtraOnce()
    {
        // The mode name is trimmed and matched regardless of case.
        var merged = RfRemoteDefaults.MergeModeButtons(" Ceiling-Fan ",
        [
            Button(" Power-On ", "sA", 0, "") with { Label = "" }, Button("power-off", "sB", 1, "manual"),
            Button("custom-x", "sC", 5, "bogus"), Button("CUSTOM-X ", "sD", 6, "always")
        ]);
        // The merge yields nine buttons, with the two differently cased custom-x entries kept
        // once.
        Assert.Equal(9, merged.Count);
        // The learned signal is kept, the blank label takes the default, and the blank condition
        // becomes occupied.
        Assert.Equal(("sA", "전원 ON", "occupied"), (merged[0].SignalId, merged[0].Label, merged[0].OccupancyCondition));
        Assert.Equal(("sB", "manual"), (merged[1].SignalId, merged[1].OccupancyCondition));
        // The first custom-x wins with its signal sC, its unknown condition falls back to manual,
        // and it is placed last with order 8 and batch number 9.
        Assert.Equal(("sC", 8, "manual", 9), (merged[8].SignalId, merged[8].Order, merged[8].OccupancyCondition, merged[8].BatchControlNumber));
    }

    /// <summary>
    /// Widget w1's seat varies per call, while w2 always starts on seat 5.
    /// </summary>
    private static HvacBaseline Hvac(IotClimateAutomationSettingsSnapshot climate, string w1Seat, params RfRemoteProfileSnapshot[] profiles) =>
        new(climate, new IotIntegrationSettingsSnapshot(), profiles, "",
            HvacSeatContext.Empty with { RfWidgets = [new("w1", "p1", [w1Seat], true), new("w2", "p1", ["5"], true)] }, DateTime.UtcNow);

    [Fact]
    public void HvacRebaseKeepsOnlyEditsAndTakesNewValuesForTheRest()
    {
        var draft = new HvacWorkspaceDraft(Hvac(new IotClimateAutomationSettingsSnapshot(), "1", Fan(null)));
        // Only w2 is edited in the draft.
        draft.SetRfWidgetSeats("w2", ["6"]);
        var newClimate = new IotClimateAutomationSettingsSnapshot(IsEnabled: true);
        var rebased = draft.RebaseOnto(Hvac(newClimate, "2"), []);
        // The unedited widget takes the new baseline's seat, while the edited one keeps the draft
        // value 6.
        Assert.Equal(["2"], rebased.RfWidgetSeats["w1"]);
        Assert.Equal(["6"], rebased.RfWidgetSeats["w2"]);
        // The new climate instance itself is taken, not a copy.
        Assert.Same(newClimate, rebased.Climate);
        // Profiles come from the new baseline, which has none.
        Assert.Empty(rebased.RfProfiles);
    }

    [Fact]
    public void FanModeAutomaticIsSentAsAuto()
    {
        var commands = IotDeviceCommandBuilder.BuildFanModeCommandCandidates(null, null, "Automatic");
        // Every candidate sends "auto" for the mode name "Automatic".
        Assert.All(commands, command => Assert.Equal(["auto"], command.Arguments!));
    }

    [Fact]
    public void KioskPurchaseEventsGetStableIdsAndPaymentShape()
    {
        KioskCashEventSnapshot Purchase() => KioskCashDeviceDefaults.CreatePurchaseEvent("K1", " Product-Purchase ", "pay-1", 5000, 10000, 20000, "", "2026-11-02T12:00:00+09:00");
        var purchase = Purchase();
        // The same inputs give the same event ID, so repeated purchases deduplicate.
        Assert.Equal(purchase.EventId, Purchase().EventId);
        Assert.StartsWith("purchase:product-purchase:", purchase.EventId);
        // The +09:00 time becomes 03:00 in UTC, written in round-trip form.
        Assert.Equal(("payment", 10000, "2026-11-02T03:00:00.0000000Z"), (purchase.DeviceKind, purchase.ExpectedChangeAmount, purchase.CreatedAtUtc));
        Assert.True(KioskCashDeviceDefaults.IsPersistableEvent(purchase));

        // Device and event kinds are trimmed and lowercased, the amount 10000 × 3 gives 30000, a
        // blank ID is filled in, and a time that does not parse is accepted.
        var cashIn = KioskCashDeviceDefaults.NormalizeEvent(new("", "K1", " ACCEPTOR ", "Cash-In", 10000, 3, "not a time"));
        Assert.Equal(("acceptor", "cash-in", 30000), (cashIn.DeviceKind, cashIn.EventKind, cashIn.AmountDelta));
        Assert.NotEmpty(cashIn.EventId);
        Assert.True(KioskCashDeviceDefaults.IsPersistableEvent(cashIn));
        // A cash-in event with a payment device kind is not stored, and neither is a refund event
        // kind.
        Assert.False(KioskCashDeviceDefaults.IsPersistableEvent(KioskCashDeviceDefaults.NormalizeEvent(cashIn with { DeviceKind = "payment" })));
        Assert.False(KioskCashDeviceDefaults.IsPersistableEvent(KioskCashDeviceDefaults.NormalizeEvent(cashIn with { EventKind = "refund" })));
    }

    /// <summary>
    /// The total is the sum of quantity × unit price over all lines.
    /// </summary>
    private static ProductOrderRecordSnapshot Order(params ProductOrderLineSnapshot[] lines) =>
        new("o1", "12", "member1", "m", "카드", lines.Sum(l => l.Quantity * l.UnitPrice), "2026-11-02T03:00:00Z", "ordered", null, null, lines);

    [Fact]
    public void UnpaidOrdersBlockUsageEndUnlessCoveredCanceledOrParking()
    {
        var order = Order(new ProductOrderLineSnapshot("cola", "콜라", 5, 2000)) with { MileageUsedAmount = 3000 };
        Assert.True(ProductOrderPaymentPolicy.IsUnpaidInProgress(order));
        // 5 × 2000 = 10000, less 3000 of mileage, leaves 7000 due.
        Assert.Equal(7000, ProductOrderPaymentPolicy.PaymentDueAmount(ProductOrderPaymentPolicy.CreateFacts(order)));
        // Product mileage of 7000 covers the balance, but refunding 1000 of it makes the order
        // unpaid again.
        Assert.False(ProductOrderPaymentPolicy.IsUnpaidInProgress(order with { ProductMileageUsedAmount = 7000 }));
        Assert.True(ProductOrderPaymentPolicy.IsUnpaidInProgress(order with { ProductMileageUsedAmount = 7000, ProductMileageRefundedAmount = 1000 }));
        // The status is compared after trimming and ignoring case; parking-fee orders never block.
        Assert.False(ProductOrderPaymentPolicy.IsUnpaidInProgress(order with { Status = " Canceled " }));
        Assert.False(ProductOrderPaymentPolicy.IsUnpaidInProgress(order with { OrderKind = "parking-fee" }));
    }

    [Fact]
    public void GroupedCardPaymentTakesTwoToFiveEligibleOrdersAndAVerifiedReply()
    {
        // Each order totals 2 × 1500 = 3000.
        var a = Order(new ProductOrderLineSnapshot("cola", "", 2, 1500));
        var b = a with { OrderId = "o2" };
        WirelessGroupedPaymentPolicy.ValidateSelection([a, b]);
        // Order IDs that differ only in case count as duplicates.
        Assert.Throws<InvalidOperationException>(() => WirelessGroupedPaymentPolicy.ValidateSelection([a, a with { OrderId = "O1" }]));
        Assert.Throws<InvalidOperationException>(() => WirelessGroupedPaymentPolicy.ValidateSelection([a, b with { MileageUsedAmount = 100 }]));
        // One below 3000, this total makes the order ineligible.
        Assert.False(WirelessGroupedPaymentPolicy.IsEligible(a with { TotalAmount = 2999 }));

        var group = new WirelessGroupedPaymentSnapshot("WGP-1", "r", "dev-1", "d", "processing", 6000, "", [], AuthorizationTransactionId: "t1");
        // The reply's third field "wgp-1" matches the group ID despite the case difference, and
        // the transaction ID matches the group's authorization t1.
        var reply = new VanPaymentTransactionSnapshot("t1", "", "wgp-1", "", "", "", "nice-apppos", "", "authorize", "card", 6000, 0, "", "12345678", "", "", "", "0000", "", true, "", "",
            RawResponseSummary: "a=1;hashVerified=true", SourceDeviceId: "dev-1");
        WirelessGroupedPaymentPolicy.ValidateCallback(group, reply, cancel: false);
        WirelessGroupedPaymentPolicy.ValidateCallback(group, reply with { Action = "cancel", OriginalTransactionId = "t1" }, cancel: true);
        // The reply must state hashVerified=true.
        Assert.Throws<InvalidOperationException>(() => WirelessGroupedPaymentPolicy.ValidateCallback(group, reply with { RawResponseSummary = "hashVerified=false" }, false));
        // A wired terminal paired with a nice-nvcat reply is rejected.
        Assert.Throws<InvalidOperationException>(() => WirelessGroupedPaymentPolicy.ValidateCallback(group with { TerminalKind = "wired" }, reply with { ProviderId = "nice-nvcat" }, false));
        // A cancel must name the authorized transaction as its original.
        Assert.Throws<InvalidOperationException>(() => WirelessGroupedPaymentPolicy.ValidateCallback(group, reply with { Action = "cancel", OriginalTransactionId = "t0" }, true));
    }

    private static ProductCatalogItemSnapshot Product(string id, string kind = "single", bool stock = true, params ProductSetComponentSnapshot[] set) =>
        new(id, "food", false, false, false, id + "-name", 1000, 0, "", "", true, true, false, true, "", "", [], 10, "", "", "",
            IsStockManaged: stock, ProductKind: kind, SetComponents: set);

    [Fact]
    public void StockMovesBySetContentsCapturedAtOrderTime()
    {
        // Cola is stock-managed, chips are not, combo is a non-stock set of two colas and one
        // chips, and syrup is an option.
        var catalog = new[] { Product("cola"), Product("chips", stock: false), Product("combo", "set", false, new ProductSetComponentSnapshot("cola", "", 2), new("chips", "", 1)), Product("syrup", "option") };
        var order = Order(new ProductOrderLineSnapshot("combo", "", 3, 3000), new("cola", "", 1, 1000));
        var captured = ProductOrderInventoryPolicy.CaptureInventoryComponents(order, catalog);
        // Three combos give 3 × 2 = 6 colas, plus the single cola makes 7; non-stock chips and the
        // combo itself add nothing.
        Assert.Equal(new Dictionary<string, int> { ["cola"] = 7 }, ProductOrderInventoryPolicy.CreateQuantityMap(captured, catalog));
        // After the set's contents change in the catalog, the quantity still uses the captured
        // contents.
        catalog[2] = Product("combo", "set", false, new ProductSetComponentSnapshot("cola", "", 5));
        Assert.Equal(7, ProductOrderInventoryPolicy.CreateQuantityMap(captured, catalog)["cola"]);
        // A cancelled order moves no stock.
        Assert.Empty(ProductOrderInventoryPolicy.CreateQuantityMap(captured with { Status = "cancelled" }, catalog));
        // An order made only of an option product cannot be captured, and the error names the
        // option.
        Assert.False(ProductOrderInventoryPolicy.TryCaptureInventoryComponents(Order(new ProductOrderLineSnapshot("syrup", "", 1, 500)), catalog, out _, out var error));
        Assert.Contains("옵션", error);
    }
}
