/*
 * Photo items grouped under a display title and a month, copied from the given sequence.
 */
using System;
using System.Collections.Generic;

namespace PhotoDesk.ViewModels;

public sealed class PhotoGroup : List<PhotoItem>
{
    public PhotoGroup(string title, IEnumerable<PhotoItem> items) : base(items) => Title = title;
    public string Title { get; }
    public DateTime Month { get; init; }
}
