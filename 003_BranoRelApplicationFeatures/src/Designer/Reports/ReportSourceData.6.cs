/*
 * Resolves a report's named data source to row dictionaries, either by running a stored source
 * config in prod mode or by parsing the report's mock JSON.
 */
using System.Text.Json;
using BranoRel.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

public sealed partial class ReportSourceData
{
	/// <summary>Resolves the report context's data source to plain row dictionaries (one per row).</summary>
	public async Task<List<Dictionary<string, object?>>> ResolveAsync(
		ReportModel report, DataHostContext context, CancellationToken ct)
	{
		// Names must match exactly, and the first match wins if names repeat.
		var ds = context.Datasources.FirstOrDefault(d => d.Name == report.Context.DataSource)
			?? throw new DomainException("REPORT_002",
				$"Report context refers to datasource '{report.Context.DataSource}', which is not defined.");

		// Casing of the mode is ignored; any mode other than prod falls through to mock data.
		if (string.Equals(ds.Mode, DatasourceModes.Prod, StringComparison.OrdinalIgnoreCase))
		{
			var def = _defs.Find(ds.Query)
				?? throw new DomainException("DSC_404",
					$"Stored data-source config '{ds.Query}' was not found.");
			return await ExecuteStoredSourceAsync(def.Source, ct);
		}

		if (string.IsNullOrWhiteSpace(report.MockData))
			throw new DomainException("REPORT_003",
				$"Report '{report.Name}' has no data source and no mock data — nothing to render.");

		using var doc = JsonDocument.Parse(report.MockData);
		if (doc.RootElement.ValueKind != JsonValueKind.Array)
			throw new DomainException("REPORT_004", "Report mock data must be a JSON array of row objects.");

		var rows = new List<Dictionary<string, object?>>();
		foreach (var el in doc.RootElement.EnumerateArray())
		{
			// Keys ignore case, so "Name" and "name" collide and the later property overwrites the
			// earlier.
			var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
			// Non-object elements still add an empty row: [{"a":1},5] yields two rows, the second
			// with no keys.
			if (el.ValueKind == JsonValueKind.Object)
				foreach (var p in el.EnumerateObject())
					row[p.Name] = JsonElementToObject(p.Value);
			rows.Add(row);
		}
		return rows;
	}
}
