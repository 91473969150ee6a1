using System;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Korean-aware matching for the store's own recipe list on the finished-product step.
/// "ㅊㄹㅅㅌ" finds "츄라스통", "츄" finds every 츄-syllable, and plain substring search still works.
/// </summary>
public static class MyRecipeImportSearch
{
  // U+1100 block order
  private const string Choseongs = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

  private static string Normalize(string text)
  {
    // Whitespace is removed from both query and text, so "츄 라" matches "츄라".
    var builder = new StringBuilder((text ?? string.Empty).Length);
    foreach (var character in text ?? string.Empty)
    {
      if (!char.IsWhiteSpace(character)) builder.Append(char.ToLowerInvariant(character));
    }
    return builder.ToString();
  }

  /// <summary>
  /// A typed 자음 stands for a whole syllable: ㅊ matches only a syllable that <em>starts</em> with
  /// ㅊ, never one that merely contains it (ㅎ alone would then match every 하 syllable).
  /// </summary>
  private static bool IsChoseong(char character) => Choseongs.IndexOf(character) >= 0;

  /// <summary>Exposed for tests and for building 자음 display strings.</summary>
  public static char? ChoseongOf(char syllable)
  {
    // Only precomposed Hangul syllables (U+AC00 to U+D7A3) have a leading consonant; any other
    // character returns null.
    if (syllable < '\uAC00' || syllable > '\uD7A3') return null;
    // Each leading consonant spans 21 vowels times 28 endings, which is 588 syllables: 츄 (U+CE04)
    // is 8196 past U+AC00, and 8196 / 588 = 13, giving ㅊ.
    return Choseongs[(syllable - '\uAC00') / 588];
  }

  private static bool CharMatches(char query, char text)
    => query == text || (IsChoseong(query) && ChoseongOf(text) == query);

  public static bool Matches(string query, params string[] fields)
  {
    var needle = Normalize(query);
    // An empty or whitespace-only query matches every row.
    if (needle.Length == 0) return true;
    foreach (var field in fields)
    {
      var hay = Normalize(field);
      // Fields are tried in order; the first field with a contiguous match returns true.
      for (var start = 0; start + needle.Length <= hay.Length; start++)
      {
        int k = 0;
        while (k < needle.Length && CharMatches(needle[k], hay[start + k])) k++;
        if (k == needle.Length) return true;
      }
    }
    return false;
  }
}
