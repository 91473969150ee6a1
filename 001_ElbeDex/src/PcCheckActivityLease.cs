/*
 * Opens activity.lock under a root folder, creating the folder and file if missing; a read handle
 * lets other readers in, while an update handle blocks every other open.
 */
namespace ElbeDex;
public static class PcCheckActivityLease {
    public static string PathFor(string root) => Path.Combine(root, "activity.lock");
    public static FileStream? TryAcquire(string root, bool update) {
        Directory.CreateDirectory(root);
        var path = PathFor(root);
        // Another process may create the file first; that IOException is ignored only when the
        // file now exists.
        if (!File.Exists(path)) {
            try {
                using var created = new FileStream(path, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
            } catch (IOException) when (File.Exists(path)) { }
        }
        try {
            return new FileStream(path, FileMode.Open,
                update ? FileAccess.ReadWrite : FileAccess.Read,
                update ? FileShare.None : FileShare.Read);
        } catch (IOException) {
            // Null means the open failed, such as another handle's sharing mode blocking it.
            return null;
        }
    }
}
