namespace PhotoDesk.Core.Library;

/// <summary>Art eines Filter-Vorschlags.</summary>
public enum SuggestionKind { Person, Place, Album }
