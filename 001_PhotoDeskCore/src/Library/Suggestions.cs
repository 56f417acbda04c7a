namespace PhotoDesk.Core.Library;

/// <summary>What a suggestion points at.</summary>
public enum SuggestionKind { Person, Place, SavedSearch }

/// <summary>One search-box suggestion.</summary>
public sealed record Suggestion(SuggestionKind Kind, string Id, string Title, string Detail);
