extern alias client;
using ElbeDex;
using Xunit;

namespace PcCafeMonitorAgent.Tests;

public sealed class NoticeDiskTests
{
    [Fact]
    public void ImageNoticeDiskWritesANoticeTheSeatViewerReads()
    {
        var root = Directory.CreateTempSubdirectory("p005-notice-").FullName;
        var folder = ImageNoticeDisk.NoticeDirectoryOf(root);
        // A notice without images: decoding pictures needs GDI+, which Linux lacks.
        var manifest = new ImageNoticeManifest { Version = "2026-12-13.1", Enabled = false };
        var pin = NoticeFolderPin.Open(folder);
        Assert.True(ImageNoticeDisk.Apply(pin, manifest, root, new ImageNoticeVerifier(), DateTime.UtcNow).WroteManifest);

        var loaded = client::PcCafeMonitorClient.ImageNoticeLoader.Load(folder);
        Assert.Null(loaded.Error);
        Assert.Equal("2026-12-13.1", loaded.Manifest!.Version);
        // The same manifest again leaves the disk as it is.
        Assert.False(ImageNoticeDisk.Apply(pin, manifest, root, new ImageNoticeVerifier(), DateTime.UtcNow).Changed);
        Directory.Delete(root, true);
    }
}
