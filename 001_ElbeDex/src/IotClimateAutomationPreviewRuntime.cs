/*
 * Rewrites an RF profile save so that a generic USB board choice is bound to the counter-USB board
 * actually reported by the bridge status.
 */
namespace ElbeDex;

public static class HvacRfBoardBinding
{
    public static HvacRfProfileSaveRequest ResolveUsbChoice(
        HvacRfProfileSaveRequest request,
        bool counterUsbSelected,
        RfBridgeStatusSnapshot status)
    {
        // The request comes back unchanged unless the patch names a USB board, counter-USB was
        // selected, the device is ready and the status board is counter-USB.
        var usbBoardId = request.Patch.BoardId is not null
            && RfBoardIds.IsUsb(request.Patch.BoardId);
        return usbBoardId
            && counterUsbSelected
            && status.DeviceReady
            && RfCounterUsbProtocol.IsCounterUsb(status.BoardId)
            ? request with
            {
                Patch = request.Patch with { BoardId = status.BoardId }
            }
            : request;
    }
}

public sealed record HvacRfBoardState(
    RfBridgeStatusSnapshot UsbStatus,
    IReadOnlyList<RfWirelessBoardSnapshot> WirelessBoards);
