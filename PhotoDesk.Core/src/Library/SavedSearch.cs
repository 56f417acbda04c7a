using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Library;

/// <summary>A named search filter.</summary>
public sealed record SavedSearch(string Name, SearchFilter Filter);
