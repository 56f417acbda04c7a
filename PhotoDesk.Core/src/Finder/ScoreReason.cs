namespace PhotoDesk.Core.Finder;

/// <summary>Why a file scored as it did, with whether the reason argued for it.</summary>
public sealed record ScoreReason(string Text, bool Good);
