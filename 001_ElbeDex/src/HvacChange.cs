namespace ElbeDex;

/// <summary>一筆變更：目標欄位的變更前後值。</summary>
public sealed record HvacChange(HvacStore Store, string Target, string FieldKey, string Before, string After);
