using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>
/// The source of an import.
/// </summary>
public sealed record CeteleImportSource(
    string Kind,
    string? Database,
    string? Archive,
    string? Backup,
    string? Attachments);
