/*
 * Describes custom form fields, the fixed set of field type strings, and the answers collected for
 * them; an answer repeats its field's key, label and type and holds a list of values, so one field
 * can carry several selections.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityFormField(
    string Key,
    string Label,
    string Type = CommunityFormFieldTypes.Text,
    bool Required = false,
    IReadOnlyList<string>? Options = null,
    string Placeholder = "",
    string Help = "",
    int MaxLength = 0);

public static class CommunityFormFieldTypes
{
    public const string Text = "text";
    public const string Textarea = "textarea";
    public const string Number = "number";
    public const string Select = "select";
    public const string Radio = "radio";
    public const string Checkbox = "checkbox";
    public const string Date = "date";
    public const string Phone = "phone";
    public const string Email = "email";

    public static readonly IReadOnlyList<string> All =
    [
        Text, Textarea, Number, Select, Radio, Checkbox, Date, Phone, Email,
    ];

    /// <summary>
    /// True only for the three choice types; the match is exact and case-sensitive, so "Select"
    /// returns false.
    /// </summary>
    public static bool HasOptions(string type) =>
        type == Select ||
        type == Radio ||
        type == Checkbox;
}

public sealed record CommunityFormAnswer(
    string Key,
    string Label,
    string Type,
    IReadOnlyList<string> Values);
