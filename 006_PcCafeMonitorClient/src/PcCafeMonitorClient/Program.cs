using System.Windows.Forms;

namespace PcCafeMonitorClient;

internal static class Program
{
    /// <summary>
    /// <c>--notice [--dir D] [--marker M]</c> shows the image notice once and exits with
    /// <see cref="NoticeHost"/>'s code; anything else runs the seat client against the agent
    /// named in <see cref="ClientSettings"/>.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (NoticeArguments.TryParse(args, out var notice))
                return NoticeHost.Run(notice);
            return SeatClient.Run(ClientSettings.Load(ClientSettings.DefaultPath));
        }
        finally
        {
            ClientLog.Complete();
        }
    }
}
