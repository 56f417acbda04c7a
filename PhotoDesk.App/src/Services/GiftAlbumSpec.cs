/*
 * Inputs for one album build; a negative CoverIndex uses the first photo that loads.
 */
namespace PhotoDesk.Services;

public sealed record GiftAlbumSpec(string Title, string Subtitle, string Theme, IReadOnlyList<GiftPhoto> Photos, int CoverIndex);
