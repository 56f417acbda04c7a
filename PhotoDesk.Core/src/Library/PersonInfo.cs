namespace PhotoDesk.Core.Library;

/// <summary>Человек с числом фото и годами первого и последнего снимка.</summary>
public sealed record PersonInfo(string Id, string Name, DateOnly? BirthDate, bool IsHidden, int Photos, int? FirstYear, int? LastYear);
