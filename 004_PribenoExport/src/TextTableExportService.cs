/*
 * Writes a list of titled tables to a file in one of three formats: semicolon-separated CSV,
 * column-aligned plain text, or a standalone HTML page with inline CSS. Each writer builds the
 * whole output in a StringBuilder, puts tables one after another with CRLF line endings, and then
 * writes it at once as UTF-8 with a byte-order mark. Escape and EscHtml adapt cell text to CSV and
 * HTML, and AppendRow pads TXT cells to column widths computed separately for each table.
 */
using System.Globalization;
using System.Text;

namespace Pribeno.Export;

/// <summary>Exports a list of TextTable objects to CSV, TXT and HTML.</summary>
public static class TextTableExportService
{
	public static void WriteCsv(IReadOnlyList<TextTable> tables, string filePath)
	{
		StringBuilder sb = new();
		for (int ti = 0; ti < tables.Count; ti++)
		{
			var table = tables[ti];
			// A blank line separates tables, but none comes before the first.
			if (ti > 0) sb.Append("\r\n");
			// A null title adds no line, so the header row follows the previous table's blank line
			// directly.
			if (table.Title is not null) sb.Append(Escape(table.Title)).Append("\r\n");
			sb.Append(string.Join(';', table.Header.Select(Escape))).Append("\r\n");
			foreach (var row in table.Rows)
			{
				sb.Append(string.Join(';', row.Select(Escape))).Append("\r\n");
			}
		}
		// Passing true makes the encoder emit a byte-order mark; File.WriteAllText replaces any
		// existing file.
		File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
	}

	/// <summary>
	/// A value is quoted only if it contains a semicolon, a quote, CR or LF, and inner quotes are
	/// doubled: a"b;c becomes "a""b;c".
	/// </summary>
	private static string Escape(string s) =>
		s.IndexOfAny([';', '"', '\r', '\n']) > -1
			? "\"" + s.Replace("\"", "\"\"") + "\""
			: s;

	/// <summary>Exports to a table-formatted TXT file with aligned columns.</summary>
	public static void WriteTxt(IReadOnlyList<TextTable> tables, string filePath, string? footer = null)
	{
		StringBuilder sb = new();

		for (int ti = 0; ti < tables.Count; ti++)
		{
			var table = tables[ti];
			if (ti > 0) sb.Append("\r\n");
			// The title line ends with CRLF, like every other line of the file.
			if (table.Title is not null) sb.Append(table.Title).Append("\r\n");

			// The header fixes the column count, so cells beyond it are never printed, and rows
			// shorter than it add nothing to later widths.
			int colCount = table.Header.Length;
			int[] widths = new int[colCount];
			for (int i = 0; i < colCount; i++)
			{
				// Each width is the longest of the header and the cells in that column: header
				// "Id" with cells "7" and "123" gives 3.
				widths[i] = table.Header[i].Length;
				foreach (var row in table.Rows)
					if (i < row.Length) widths[i] = Math.Max(widths[i], row[i].Length);
			}

			AppendRow(sb, table.Header, widths);
			// The dash runs are joined with the same " | " as the cells, so the rule lines up
			// under the columns.
			sb.Append(string.Join(" | ", widths.Select(w => new string('-', w)))).Append("\r\n");
			foreach (var row in table.Rows)
				AppendRow(sb, row, widths);
		}

		// The footer comes once after all tables, preceded by a blank line.
		if (footer is not null)
			sb.Append("\r\n").Append(footer).Append("\r\n");

		File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
	}

	/// <summary>Appends one aligned table row (padded to column widths) followed by CRLF.</summary>
	private static void AppendRow(StringBuilder sb, string[] row, int[] widths)
	{
		for (int i = 0; i < widths.Length; i++)
		{
			// Missing cells print as blanks, and the last column is padded too, so lines can end
			// with spaces.
			var cell = i < row.Length ? row[i] : "";
			sb.Append(cell.PadRight(widths[i]));
			if (i < widths.Length - 1) sb.Append(" | ");
		}
		sb.Append("\r\n");
	}

	/// <summary>Exports to an HTML file.</summary>
	public static void WriteHtml(IReadOnlyList<TextTable> tables, string filePath, string? footer = null)
	{
		var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		// The page title comes from the first table's title, or "Pribeno" when there is no table
		// or it has no title.
		var title = tables.Count > 0 && tables[0].Title is not null ? tables[0].Title : "Pribeno";
		StringBuilder sb = new();
		
		sb.Append($"<!DOCTYPE html>\r\n<html lang=\"{lang}\">\r\n<head>\r\n<meta charset=\"utf-8\">\r\n");
		sb.Append($"<title>{EscHtml(title!)}</title>\r\n");
		
		// Inline CSS
		sb.Append("<style>\r\n");
		sb.Append("  @page { margin: 1cm; }\r\n");
		sb.Append("  body { font-family: 'Times New Roman', Times, serif; font-size: 10.5pt; line-height: 1.2; background: #fdfbf5; color: #1a1a1a; margin: 2cm; }\r\n");
		sb.Append("  .newspaper-container { max-width: 800px; margin: 0 auto; border: 1px solid #ccc; padding: 2em; background: #fff; }\r\n");
		sb.Append("  h1, h2 { font-family: 'Times New Roman', Times, serif; text-transform: uppercase; letter-spacing: 0.1em; text-align: left; border-bottom: 1px solid #000; margin-top: 2em; padding-bottom: 0.1em; font-size: 12pt; }\r\n");
		sb.Append("  table { border-collapse: collapse; width: 100%; margin: 1.5em 0; font-size: 10.5pt; line-height: 1.2; border-top: 1px solid #000; border-bottom: 1px solid #000; }\r\n");
		sb.Append("  th, td { border-bottom: 1px solid #eee; padding: 0.1em 5px; text-align: left; }\r\n");
		sb.Append("  th { background: #fff; border-bottom: 1px solid #000; font-weight: bold; text-transform: uppercase; font-size: 10.5pt; }\r\n");
		sb.Append("  tr:last-child td { border-bottom: none; }\r\n");
		sb.Append("  .footer { margin-top: 3em; padding-top: 1em; border-top: 1px solid #000; font-style: italic; text-align: right; font-size: 10pt; }\r\n");
		sb.Append("  /* Strikt druckfreundlich */\r\n");
		sb.Append("  @media print { body { -webkit-print-color-adjust: exact; background: #fff; margin: 0; } .newspaper-container { border: none; box-shadow: none; max-width: 100%; padding: 0; } table, tr, td, th { page-break-inside: auto; } hr { display: none; } }\r\n");
		sb.Append("</style>\r\n</head>\r\n<body>\r\n<div class=\"newspaper-container\">\r\n");

		foreach (var table in tables)
		{
			if (table.Title is not null)
				sb.Append($"<h2>{EscHtml(table.Title)}</h2>\r\n");
				
			sb.Append("<table>\r\n<thead>\r\n<tr>");
			foreach (var h in table.Header)
				sb.Append($"<th>{EscHtml(h)}</th>");
			sb.Append("</tr>\r\n</thead>\r\n<tbody>\r\n");
			
			foreach (var row in table.Rows)
			{
				sb.Append("<tr>");
				// Each row emits exactly as many cells as it holds, with no padding to the
				// header's column count.
				foreach (var cell in row)
					sb.Append($"<td>{EscHtml(cell)}</td>");
				sb.Append("</tr>\r\n");
			}
			sb.Append("</tbody>\r\n</table>\r\n");
		}
		
		if (footer is not null)
			sb.Append($"<div class=\"footer\">{EscHtml(footer)}</div>\r\n");
			
		sb.Append("</div>\r\n</body>\r\n</html>");
		File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
	}

	/// <summary>
	/// The ampersand is replaced first so that the entities added for &lt; and &gt; are not escaped
	/// again; quotes are left unchanged.
	/// </summary>
	private static string EscHtml(string s) =>
		s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
