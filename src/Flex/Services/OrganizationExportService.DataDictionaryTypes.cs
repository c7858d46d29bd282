namespace Flex.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

/// <summary>One tenant table as declared for export: the logical name used in the ZIP plus the entity type.</summary>
public sealed record DataDictionaryTable(
	string Name,
	string Entity,
	string Description,
	string ScopedBy,
	IReadOnlyList<string> PrimaryKey,
	IReadOnlyList<DataDictionaryColumn> Columns
);

/// <summary>One column of a table of the tenant data dictionary.</summary>
public sealed record DataDictionaryColumn(
	string Name,
	string Type,
	bool Nullable,
	int? MaxLength,
	/// <summary>The table a foreign key refers to (for example <c>agency</c>); <see langword="null"/> if it is no foreign key.</summary>
	string References,
	/// <summary>The allowed values of an enumeration column; <see langword="null"/> if there is no list of allowed values.</summary>
	IReadOnlyList<string> EnumValues,
	/// <summary>True if the value is a bit mask of several flags; false if not; <see langword="null"/> if no statement exists.</summary>
	bool? Flags,
	string Description
);

/// <summary>A defined, intentionally excluded table or column.</summary>
public sealed record DataDictionaryExclusion(string Name, string Reason);

/// <summary>The columns of an otherwise exported table that are intentionally withheld.</summary>
public sealed record DataDictionaryExcludedColumns(string Table, IReadOnlyList<string> Columns);

/// <summary>
///   The summaries that are documented in the <c>.xml</c> file generated for a library next to its assembly. The
///   data dictionary is generated from the same documentation as the OpenAPI specification, so it
///   cannot drift apart from it.
/// </summary>
internal sealed class XmlDocSummaries {
	/// <summary>The maximum length of a column summary in the data dictionary.</summary>
	private const int MaxLength = 300;
	private static readonly System.Text.RegularExpressions.Regex Whitespace = new System.Text.RegularExpressions.Regex(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

	/// <summary>A pointer to the development documentation that is cut out of the summaries, too.</summary>
	/// <remarks>
	///   Parenthesized text inside the pointer (for example
	///   <c>(floating) columns</c>) is allowed.
	/// </remarks>
	private static readonly System.Text.RegularExpressions.Regex DocPointer = new System.Text.RegularExpressions.Regex(
		@"\s*\([^()]*(?:\.md|_DESIGN_DOCS)(?:[^()]|\([^()]*\))*\)",
		System.Text.RegularExpressions.RegexOptions.Compiled
	);

	/// <summary>
	///   Where a summary is cut off if there is more than one sentence.
	///   The abbreviations that contain periods are excluded.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex SentenceEnd = new System.Text.RegularExpressions.Regex(
		@"(?<!\b(?:e\.g|i\.e|etc|vs|incl|approx|No|no))\.\s+(?=[A-Z(""])",
		System.Text.RegularExpressions.RegexOptions.Compiled
	);

	/// <summary>The summaries by documentation member ID.</summary>
	private readonly Dictionary<string, string> _summaries;
	private XmlDocSummaries(Dictionary<string, string> summaries) {
		_summaries = summaries;
	}

	public static XmlDocSummaries Empty { get; } = new XmlDocSummaries(new Dictionary<string, string>());

	/// <summary>
	///   Reads the documentation of a generated <c>.xml</c> file. If no file exists or it cannot be read,
	///   an empty list is returned.
	/// </summary>
	public static XmlDocSummaries Load(string path) {
		if (!File.Exists(path)) {
			return Empty;
		}

		try {
			// A member ID that occurs twice keeps the summary that comes later in the file.
			Dictionary<string, string> summaries = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (XElement member in XDocument.Load(path).Descendants("member")) {
				string name = (string)member.Attribute("name");
				XElement summary = member.Element("summary");
				if (name is null || summary is null) {
					continue;
				}

				string text = OneLine(summary);
				// Empty summaries are not stored, so a lookup can still fall back to an interface.
				if (text.Length > 0) {
					summaries[name] = text;
				}
			}
			return new XmlDocSummaries(summaries);
		} catch (Exception) {
			return Empty;
		}
	}

	/// <summary>The summary declared for the type.</summary>
	public string ForType(Type type) {
		return _summaries.GetValueOrDefault("T:" + DocName(type));
	}

	/// <summary>
	///   The summary of the property or field, falling back to the property of the interfaces it implements
	///   (documenting it there once is enough).
	/// </summary>
	public string ForMember(MemberInfo member) {
		// Any member that is not a property is looked up as a field.
		string prefix = member is PropertyInfo ? "P:" : "F:";
		Type declaringType = member.DeclaringType;
		if (declaringType is null) {
			return null;
		}

		// 1. Documented on the declaring type
		if (_summaries.TryGetValue(prefix + DocName(declaringType) + "." + member.Name, out string direct)) {
			return direct;
		}

		// 2. Documented on an implemented interface property
		return declaringType.GetInterfaces()
			.OrderBy(i => i.FullName, StringComparer.Ordinal)
			.Where(i => i.GetProperty(member.Name) is not null)
			.Select(i => _summaries.GetValueOrDefault("P:" + DocName(i) + "." + member.Name))
			.FirstOrDefault(d => d is not null);
	}

	private static string DocName(Type type) {
		// Nested types appear with '+' in FullName but with '.' in documentation member IDs.
		return (type.FullName ?? type.Name).Replace('+', '.');
	}

	/// <summary>
	///   Converts a summary into a single-line, truncated column summary: documentation pointers
	///   (<c>(… .md)</c>) are cut out, whitespace is collapsed and only the first sentence is kept.
	/// </summary>
	private static string OneLine(XElement summary) {
		StringBuilder builder = new StringBuilder();
		Append(summary, builder);

		// Pointers are removed before whitespace is collapsed so that their leading whitespace
		// goes with them. Trimming comes last to drop padding left at either end.
		string text = Whitespace.Replace(DocPointer.Replace(builder.ToString(), ""), " ").Trim();
		System.Text.RegularExpressions.Match boundary = SentenceEnd.Match(text);
		if (boundary.Success) {
			// The match starts at the period, so adding 1 keeps that period in the first sentence.
			text = text[..(boundary.Index + 1)];
		}

		if (text.Length <= MaxLength) {
			return text;
		}
		// Search backwards from index 300 so no word is split; with no earlier space, cut hard at
		// 300. The appended ellipsis makes the result one character longer. Example: 350
		// characters with the last early space at 290 gives 290 characters plus "…".
		int cut = text.LastIndexOf(' ', MaxLength);
		return text[..(cut > 0 ? cut : MaxLength)] + "…";
	}

	private static void Append(XNode node, StringBuilder sb) {
		if (node is XText text) {
			sb.Append(text.Value);
			return;
		}
		if (node is not XElement element) {
			return;
		}

		if (element.Name == "see" || element.Name == "seealso") {
			string cref = (string)element.Attribute("cref"), word = (string)element.Attribute("langword");
			// Inner text of a see element takes precedence over cref and langword.
			if (!element.IsEmpty) {
				sb.Append(element.Value);
			} else if (cref is not null) {
				sb.Append(ShortName(cref));
			} else if (word is not null) {
				sb.Append(word);
			}
		} else if (element.Name == "paramref" || element.Name == "typeparamref") {
			sb.Append((string)element.Attribute("name"));
		} else {
			// Elements other than c, b, i, em and strong are padded with spaces so that their text
			// does not run into its neighbours. Doubled spaces are collapsed later in OneLine.
			bool inline = element.Name != "c" && element.Name != "b" && element.Name != "i" && element.Name != "em" && element.Name != "strong";
			if (inline) {
				sb.Append(' ');
			}
			foreach (XNode child in element.Nodes()) {
				Append(child, sb);
			}
			if (inline) {
				sb.Append(' ');
			}
		}
	}

	private static string ShortName(string cref) {
		// Example: "M:Ns.Type.Run(System.String)" becomes "Type.Run", and "T:Ns.Type" becomes
		// "Type".
		string name = cref.Length > 2 && cref[1] == ':' ? cref[2..] : cref;
		int invoke = name.IndexOf('(');
		if (invoke >= 0) {
			name = name[..invoke];
		}
		string[] parts = name.Split('.');
		// Members keep `Type.Member`; types keep only their own name.
		return !cref.StartsWith("T:", StringComparison.Ordinal) && parts.Length >= 2
			? parts[^2] + "." + parts[^1]
			: parts[^1];
	}
}

/// <summary>The result of an organization data export: which tables and how many rows are in the ZIP.</summary>
public sealed record OrganizationExportSummary(int Tables, long Rows, IReadOnlyList<string> SkippedTables);
