namespace Pribeno.Export;

/// <summary>Simple tabular data structure.</summary>
public sealed record TextTable(string Title, string[] Header, List<string[]> Rows);
