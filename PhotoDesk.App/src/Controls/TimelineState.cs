namespace PhotoDesk.Controls;

/// <summary>Состояние ленты снизу: грузится ли, сколько всего
/// кадров и ошибка чтения папки.</summary>
public sealed record TimelineState(bool IsLoading, int Total, string? Error);
