using BranoRel.Application.Interfaces;
using BranoRel.Domain.Entities;
using BranoRel.Persistence;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.Setup;

/// <summary>Everything the daily-backup needs to do its job.</summary>
public sealed record DailyBackupOptions(string Folder, string? ExternalFolder, string AppVersion);
/// <summary>What the daily-backup produced -- the ZIP it wrote and what happened to the copy to the external folder.</summary>
public sealed record DailyBackupResult(bool Saved, bool InRotation, string Message, string? ZipPath, string ExternalMessage, bool ExternalCopied, DatabaseHealthReport Health);
