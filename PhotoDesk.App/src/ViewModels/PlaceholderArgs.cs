/*
 * Immutable navigation arguments: a placeholder page's text and icon, a viewer's id list with the
 * starting index, and ids grouped by year with a chosen year.
 */
using System.Collections.Generic;

namespace PhotoDesk.ViewModels;

public sealed record PlaceholderArgs(string NavTag, string Glyph, string Title, string Text) : INavTarget;

public sealed record ViewerArgs(IReadOnlyList<string> Ids, int Index);

public sealed record DeskArgs(
    IReadOnlyList<(int Year, IReadOnlyList<string> Ids)> Years,
    int Year,
    bool ShowPicture = false);
