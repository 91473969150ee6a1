using System.Text.Json;

namespace ElbeDex;

public static partial class PcCheckPolicy
{
    /// <summary>At least one item, each a known one and none twice.</summary>
    public static bool ValidItems(string[]? items) =>
        items is { Length: > 0 } && items.All(Items.Contains) && items.Distinct().Count() == items.Length;

    /// <summary>The chosen items in the fixed check order of Items.</summary>
    public static string[] OrderedItems(string[]? items) =>
        Items.Where(item => items?.Contains(item) == true).ToArray();
}

public static partial class PcCheckReportFile
{
    /// <summary>
    /// Writes the whole report to a side file that no one else may open, then moves it over the
    /// report, so a reader sees either the old or the new report and never a partial one.
    /// </summary>
    public static void WriteExclusive(string path, PcCheckReport report)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, report, PcCheckPolicy.Json);
            output.Flush(flushToDisk: true);
        }
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
