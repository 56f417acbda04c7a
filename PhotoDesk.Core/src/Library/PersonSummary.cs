using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Library;

/// <summary>One row of the People results: a tagged person and how many photos they appear in.</summary>
public sealed record PersonSummary(string Id, string Name, int PhotoCount, DateOnly? BirthDate = null);
