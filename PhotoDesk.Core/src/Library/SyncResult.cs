using System.Net.Http;
using System.Text.Json;

namespace PhotoDesk.Core.Library;

/// <summary>Result of a sync pass.</summary>
public sealed record SyncResult(int Changes);
