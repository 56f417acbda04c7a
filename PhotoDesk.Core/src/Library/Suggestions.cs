namespace PhotoDesk.Core.Library;

/// <summary>One search-box suggestion.</summary>
public sealed record Suggestion(SuggestionKind Kind, string Id, string Title, string Detail);
