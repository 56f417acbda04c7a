namespace PhotoDesk.Core.Library;

/// <summary>Вид подсказки фильтра.</summary>
public enum SuggestionKind { Person, Place, Album }
