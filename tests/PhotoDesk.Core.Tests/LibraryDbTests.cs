/*
 * Runs LibraryDb against a real SQLite file in a fresh temporary directory for each test. Tables
 * are filled with plain SQL over a separate connection, as the sync stream would fill them, before
 * the query and edit methods are called. Fixtures mix the user's own live photos with archived,
 * locked, trashed and other users' rows, so each assertion shows which rows a view keeps and in
 * what order. The auto-album tests add AutoAlbumStore, which keeps rules in a JSON file beside the
 * database.
 */
using Microsoft.Data.Sqlite;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Core.Tests;

public sealed class LibraryDbTests : IDisposable
{
    /// <summary>
    /// Owner id of the test user; rows with any other owner stand for other people's content.
    /// </summary>
    const string Me = "me";
    readonly string _dir = Directory.CreateTempSubdirectory("pd-lib-").FullName;
    readonly LibraryDb _db;

    public LibraryDbTests()
    {
        _db = new LibraryDb(Path.Combine(_dir, "library.db"));
        // Set before any query, because own-photo views filter by this id; that is why a4 and s5,
        // owned by "other", drop out.
        _db.UserId = Me;
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would stop the directory from
        // being deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    // Rows go in as SyncService.Apply writes them from the sync stream (the only writer; it needs a server).
    void Sql(string sql, params object?[] values)
    {
        using var c = new SqliteConnection("Data Source=" + _db.Path);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Parameters are named $0, $1 and so on by position. A null value is bound as DBNull.Value
        // so that it is stored as SQL NULL.
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A bare ten-character day such as "2024-05-10" becomes "2024-05-10T12:00:00.000Z". Full
    /// timestamps and null pass through unchanged.
    /// </summary>
    static string? T(string? day) => day is { Length: 10 } ? day + "T12:00:00.000Z" : day;

    /// <summary>
    /// The defaults describe an ordinary own photo on the timeline: not a video, not a favourite,
    /// not trashed, and 4000 by 3000, so its ratio is 4/3.
    /// </summary>
    void Asset(string id, string? time, string owner = Me, bool video = false, bool fav = false, string vis = "timeline",
        string? deleted = null, string? name = null, string? stack = null, int w = 4000, int h = 3000) =>
        Sql("INSERT INTO assets (id, owner_id, is_video, local_date_time, is_favorite, visibility, deleted_at, width, height, thumbhash, file_name, stack_id) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, NULL, $9, $10)",
            id, owner, video ? 1 : 0, T(time), fav ? 1 : 0, vis, T(deleted), w, h, name, stack);

    void Exif(string id, string json) => Sql("INSERT INTO exif (asset_id, json) VALUES ($0, $1)", id, json);

    void Album(string id, string name, string owner, params string[] assets)
    {
        Sql("INSERT INTO albums (id, name, thumbnail_asset_id, owner_id, updated_at) VALUES ($0, $1, NULL, $2, NULL)", id, name, owner);
        // OR IGNORE drops a conflicting album-asset row instead of failing the insert.
        foreach (var a in assets) Sql("INSERT OR IGNORE INTO album_assets (album_id, asset_id) VALUES ($0, $1)", id, a);
    }

    void Person(string id, string? name, string? birth, bool hidden, params string[] assets)
    {
        Sql("INSERT INTO people (id, name, birth_date, is_hidden, face_asset_id) VALUES ($0, $1, $2, $3, NULL)", id, name, birth, hidden ? 1 : 0);
        // The face id joins person and asset, so each pair gets its own row.
        foreach (var a in assets) Sql("INSERT INTO faces (id, asset_id, person_id) VALUES ($0, $1, $2)", id + "/" + a, a, id);
    }

    /// <summary>
    /// Joining ids with spaces lets one string check both membership and order.
    /// </summary>
    static string Ids(IEnumerable<LibraryAsset> assets) => string.Join(" ", assets.Select(a => a.Id));

    void SeedTimeline()
    {
        Asset("a1", "2024-05-10", fav: true);
        Asset("a2", "2024-04-01", fav: true, vis: "archive");
        Asset("a3", "2024-03-01", deleted: "2024-06-01");
        Asset("a4", "2023-01-01", owner: "other");
        // a5 and a6 share stack s1, whose primary is a6, so only a6 stands for that stack on the
        // timeline.
        Asset("a5", "2024-02-01", stack: "s1");
        Asset("a6", "2024-02-02", stack: "s1");
        Sql("INSERT INTO stacks (id, primary_asset_id) VALUES ('s1', 'a6')");
        Asset("a7", "2024-01-01", vis: "locked");
        // a8 points at a stack with no row in stacks and has zero width, covering both missing
        // cases.
        Asset("a8", "2022-01-01", stack: "not-synced", w: 0);
        Album("al1", "Море", "other", "a2", "a4");
        Person("p1", "Анна", null, false, "a6", "a2");
    }

    [Fact]
    public void Timeline_lists_own_photos_newest_first_with_their_ratio()
    {
        SeedTimeline();
        var all = _db.QueryTimeline(TimelineQuery.AllPhotos);
        // a2 is archived, a3 trashed, a4 someone else's, a5 hidden behind its stack's primary and
        // a7 locked. The rest come newest first.
        Assert.Equal("a1 a6 a8", Ids(all));
        Assert.Equal(("2024-05-10T12:00:00.000Z", true, 4000 / 3000.0), (all[0].LocalDateTime, all[0].IsFavorite, all[0].Ratio));
        // A zero width gives a ratio of 1, not 0.
        Assert.Equal(1, all[2].Ratio);
    }

    [Theory]
    [InlineData("favorites", "a1 a2")]
    [InlineData("archive", "a2")]
    [InlineData("trash", "a3")]
    [InlineData("album", "a2 a4")]
    [InlineData("person", "a6")]
    public void Each_timeline_view_keeps_its_own_photos(string view, string expected)
    {
        SeedTimeline();
        var query = view switch
        {
            "favorites" => TimelineQuery.Favorites,
            "archive" => TimelineQuery.Archive,
            "trash" => TimelineQuery.Trash,
            "album" => TimelineQuery.ForAlbum("al1"),
            _ => TimelineQuery.ForPerson("p1"),
        };
        // Favourites include the archived a2. The album lists a4 even though another user owns it.
        // The person view keeps a6 but not the archived a2.
        Assert.Equal(expected, Ids(_db.QueryTimeline(query)));
    }

    [Fact]
    public void Offline_edit_is_applied_and_queued_in_order()
    {
        Asset("x", "2024-01-01");
        Asset("y", "2024-01-02");
        var ops = new[] { new LibraryOp(LibraryOp.Favorite, ["x", "y"], Flag: true), new LibraryOp(LibraryOp.Trash, ["y"]), new LibraryOp(LibraryOp.Rating, ["x"], Value: "3") };
        foreach (var op in ops)
        {
            _db.ApplyLocally(op);
            _db.EnqueuePending(op);
        }

        // y was favourited too but is now trashed, so only x stays in favourites.
        Assert.Equal("x", Ids(_db.QueryTimeline(TimelineQuery.Favorites)));
        Assert.Equal("y", Ids(_db.QueryTimeline(TimelineQuery.Trash)));
        var pending = _db.GetPending();
        // Pending ops come back in the order they were queued; an unset flag or value prints as
        // empty.
        Assert.Equal(["favorite x,y True ", "trash y  ", "rating x  3"], pending.Select(p => $"{p.Op.Kind} {string.Join(",", p.Op.Ids)} {p.Op.Flag} {p.Op.RatingValue}"));
        _db.RemovePending(pending[1].Id);
        // Removing the middle entry by id leaves the other two in order.
        Assert.Equal(["favorite", "rating"], _db.GetPending().Select(p => p.Op.Kind));
    }

    [Fact]
    public void ApplyLocally_handles_every_kind()
    {
        Asset("x", "2024-01-01");
        Asset("y", "2024-01-02");
        Album("al", "A", Me);
        // Ids default to ["x"] when none are given.
        void Apply(string kind, bool? flag = null, string? value = null, params string[] ids) =>
            _db.ApplyLocally(new LibraryOp(kind, ids.Length > 0 ? ids : ["x"], flag, value));

        Apply(LibraryOp.Favorite, true, ids: ["x", "y"]);
        Apply(LibraryOp.Favorite, false, ids: "y");
        Assert.Equal("x", Ids(_db.QueryTimeline(TimelineQuery.Favorites)));
        Apply(LibraryOp.Visibility, value: "archive");
        Assert.Equal("x", Ids(_db.QueryTimeline(TimelineQuery.Archive)));
        Assert.Equal("y", Ids(_db.QueryTimeline(TimelineQuery.AllPhotos)));
        Apply(LibraryOp.Trash, ids: "y");
        Assert.Empty(_db.QueryTimeline(TimelineQuery.AllPhotos));
        Apply(LibraryOp.Restore, ids: "y");
        Assert.Equal("y", Ids(_db.QueryTimeline(TimelineQuery.AllPhotos)));
        Apply(LibraryOp.AlbumAdd, value: "al", ids: ["x", "y"]);
        // Adding x a second time still leaves a single entry.
        Apply(LibraryOp.AlbumAdd, value: "al", ids: "x");
        Apply(LibraryOp.AlbumRemove, value: "al", ids: "y");
        Assert.Equal(["x"], _db.AlbumAssetIds("al"));
        Apply(LibraryOp.AlbumCover, value: "al", ids: "y");
        Assert.Equal("y", _db.GetAlbums().Single().AlbumThumbnailAssetId);
        Apply(LibraryOp.Rating, value: "4", ids: "y");
        // A rating of -1 is kept as a value of its own, not dropped.
        Apply(LibraryOp.Rating, value: "-1");
        Assert.Equal(new Dictionary<string, int> { ["y"] = 4, ["x"] = -1 }, _db.GetRatings(["x", "y"]));
    }

    void SeedSearch()
    {
        // s1 is at 23:30 on 10 May and s2 at midnight on 11 May, so the day filters show where the
        // date boundary falls.
        Asset("s1", "2024-05-10T23:30:00.000Z", fav: true);
        Exif("s1", """{"country":"Россия","city":"Москва","make":"Canon","model":"EOS R6","rating":5}""");
        Asset("s2", "2024-05-11T00:00:00.000Z");
        Exif("s2", """{"country":"Россия","city":"Казань","make":"Canon","model":"EOS 5D","rating":-1}""");
        Asset("s3", "2024-05-09T10:00:00.000Z", video: true);
        Asset("s4", "2024-05-10", vis: "archive");
        Asset("s5", "2024-05-10", owner: "other");
        Person("p1", "Анна", null, false, "s1", "s2", "s4");
        Person("p2", "Борис", null, false, "s1");
        Album("al", "A", Me, "s1");
    }

    /// <summary>
    /// With no conditions, own unarchived photos and videos come newest first; archived s4 and
    /// other-owned s5 never appear. Several people must all be on a photo, so only s1 has both p1
    /// and p2. A From and To on the same day cover the whole day: 23:30 on 10 May counts, and
    /// midnight on the 11th does not.
    /// </summary>
    public static TheoryData<SearchFilter, string> Filters => new()
    {
        { new SearchFilter(), "s2 s1 s3" },
        { new SearchFilter { PersonIds = ["p1", "p2"] }, "s1" },
        { new SearchFilter { PersonIds = ["p1"] }, "s2 s1" },
        { new SearchFilter { From = new DateOnly(2024, 5, 10), To = new DateOnly(2024, 5, 10) }, "s1" },
        { new SearchFilter { From = new DateOnly(2024, 5, 11) }, "s2" },
        { new SearchFilter { To = new DateOnly(2024, 5, 10) }, "s1 s3" },
        { new SearchFilter { Country = "Россия", Make = "Canon" }, "s2 s1" },
        { new SearchFilter { City = "Москва" }, "s1" },
        { new SearchFilter { Model = "EOS 5D" }, "s2" },
        { new SearchFilter { IsVideo = true }, "s3" },
        { new SearchFilter { IsVideo = false, FavoritesOnly = true }, "s1" },
        { new SearchFilter { MinRating = 4 }, "s1" },
        { new SearchFilter { RejectedOnly = true }, "s2" },
        { new SearchFilter { NotInAlbum = true }, "s2 s3" },
        { new SearchFilter { AlbumId = "al" }, "s1" },
    };

    /// <summary>
    /// Country and Make must both match. MinRating 4 keeps s1, rated 5, and RejectedOnly keeps s2,
    /// rated -1; both read the rating from exif. NotInAlbum drops s1, the only asset in album al.
    /// </summary>
    [Theory]
    [MemberData(nameof(Filters))]
    public void Search_applies_each_filter(SearchFilter filter, string expected)
    {
        SeedSearch();
        Assert.Equal(expected, Ids(_db.Search(filter)));
    }

    [Fact]
    public void Search_filter_is_empty_only_without_any_condition()
    {
        // An empty Text counts as no condition, while an empty Model or IsVideo = false each still
        // count as one.
        Assert.True(new SearchFilter { Text = "" }.IsEmpty);
        Assert.All(new SearchFilter[]
        {
            new() { Text = "море" }, new() { PersonIds = ["p"] }, new() { To = new DateOnly(2024, 1, 1) },
            new() { Model = "" }, new() { IsVideo = false }, new() { RejectedOnly = true }, new() { MinRating = 1 },
            new() { AlbumId = "a" },
        }, f => Assert.False(f.IsEmpty));
    }

    [Fact]
    public void Suggest_finds_people_places_and_albums_by_part_of_the_name()
    {
        Asset("a", "2024-01-01");
        Asset("b", "2024-01-02");
        Exif("a", """{"country":"Россия","city":"Москва"}""");
        Person("p1", "Анна Морозова", null, false, "a", "b");
        Person("p2", "Морис", null, true, "a");
        Person("p3", "Мора", null, false);
        Album("al1", "Море", Me);
        Album("al2", "Мой мост", Me);

        // "  МО " is trimmed and matched against any part of a name, ignoring case. Анна Морозова
        // matches on her surname, while the hidden Морис and the photo-less Мора are left out.
        // Москва comes with its country as detail. With 1 passed, only "Мой мост" comes back of
        // the two matching albums.
        Assert.Equal(
            [
                new Suggestion(SuggestionKind.Person, "p1", "Анна Морозова", "2 фото"),
                new Suggestion(SuggestionKind.Place, "Москва", "Москва", "Россия"),
                new Suggestion(SuggestionKind.Album, "al2", "Мой мост", "альбом"),
            ],
            _db.Suggest("  МО ", 1));
        // "росс" finds the place through its country name.
        Assert.Equal("Москва", Assert.Single(_db.Suggest("росс")).Id);
    }

    [Fact]
    public void People_overview_counts_live_photos_and_merge_joins_them()
    {
        Asset("a", "2019-06-01");
        Asset("b", "2021-06-01");
        Asset("c", "2023-06-01", deleted: "2024-01-01");
        Asset("d", "2018-06-01");
        Person("p1", "Анна", "1990-04-02T00:00:00.000Z", false, "a", "b", "c");
        Person("p2", null, null, false, "d", "a");
        Person("p3", "Без фото", "1990-04-02", true);

        // c is trashed, so p1 counts 2 photos from 2019 to 2021. p2 has no name and shows as "".
        // p3 is hidden with no photos, so its count is 0 and its years are null. Birth dates are
        // read from both a full timestamp and a plain date.
        Assert.Equal(
            [
                new PersonInfo("p1", "Анна", new DateOnly(1990, 4, 2), false, 2, 2019, 2021),
                new PersonInfo("p2", "", null, false, 2, 2018, 2019),
                new PersonInfo("p3", "Без фото", new DateOnly(1990, 4, 2), true, 0, null, null),
            ],
            _db.GetPeopleOverview().OrderBy(p => p.Id));

        // p2 is folded into p1 with the new name and birth date. Photo a is on both people but
        // counts once, giving 3 photos (a, b, d) from 2018 to 2021.
        _db.MergePeople("p1", ["p2"], "Анна Петрова", new DateOnly(1990, 4, 3));
        Assert.Equal(
            [
                new PersonInfo("p1", "Анна Петрова", new DateOnly(1990, 4, 3), false, 3, 2018, 2021),
                new PersonInfo("p3", "Без фото", new DateOnly(1990, 4, 2), true, 0, null, null),
            ],
            _db.GetPeopleOverview().OrderBy(p => p.Id));
        // The summary leaves out p3, the hidden person with no photos.
        Assert.Equal(new PersonSummary("p1", "Анна Петрова", 3, new DateOnly(1990, 4, 3)), Assert.Single(_db.GetPeopleSummary(10)));
    }

    [Fact]
    public void On_this_day_returns_active_memories_with_live_assets()
    {
        Asset("x", "2019-05-10");
        Asset("y", "2019-05-10T08:00:00.000Z");
        Asset("z", "2019-05-10", deleted: "2024-01-01");
        void Memory(string id, string type, string? show, string? hide, string? deleted, params string[] assets)
        {
            Sql("INSERT INTO memories (id, type, memory_at, show_at, hide_at, deleted_at, data) VALUES ($0, $1, '2024-05-10T00:00:00.000Z', $2, $3, $4, '{\"year\":2019}')",
                id, type, show, hide, deleted);
            foreach (var a in assets) Sql("INSERT INTO memory_assets (memory_id, asset_id) VALUES ($0, $1)", id, a);
        }
        // At noon on 10 May only m1 is active: m2's hide time has passed, m3 is not shown yet, m4
        // is deleted and m5 is another type.
        Memory("m1", "on_this_day", "2024-05-10T00:00:00.000Z", "2024-05-11T00:00:00.000Z", null, "x", "y", "z");
        Memory("m2", "on_this_day", "2024-05-09T00:00:00.000Z", "2024-05-10T00:00:00.000Z", null, "x");
        Memory("m3", "on_this_day", "2024-05-11T00:00:00.000Z", null, null, "x");
        Memory("m4", "on_this_day", null, null, "2024-05-10T01:00:00.000Z", "x");
        Memory("m5", "recent_photos", null, null, null, "x");

        var memory = Assert.Single(_db.GetOnThisDay(new DateTime(2024, 5, 10, 12, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(("m1", 2019, new DateTime(2024, 5, 10, 0, 0, 0, DateTimeKind.Utc)), (memory.Id, memory.Data!.Year, memory.MemoryAt));
        // Trashed z is dropped, and the rest run oldest first: y at 08:00 comes before x at noon.
        Assert.Equal(["y", "x"], memory.Assets.Select(a => a.Id));
    }

    [Fact]
    public void Map_points_skip_missing_and_zero_coordinates()
    {
        foreach (var id in new[] { "m1", "m2", "m3", "m4" }) Asset(id, "2024-01-01");
        Asset("m5", "2024-01-01", vis: "archive");
        Asset("m6", "2024-01-01", owner: "other");
        Exif("m1", """{"latitude":55.75,"longitude":37.61}""");
        Exif("m2", """{"latitude":0,"longitude":0}""");
        Exif("m4", """{"latitude":0,"longitude":10.5}""");
        Exif("m5", """{"latitude":1,"longitude":1}""");
        Exif("m6", """{"latitude":1,"longitude":1}""");
        // m2, with both coordinates zero, and m3, with no exif, are skipped. m4 stays, since only
        // one of its coordinates is zero. Archived m5 and other-owned m6 are left out.
        Assert.Equal([new MapPoint("m1", 55.75, 37.61), new MapPoint("m4", 0, 10.5)], _db.GetMapPoints().OrderBy(p => p.Id));
    }

    [Fact]
    public void Duplicate_candidates_carry_what_the_comparison_needs()
    {
        Asset("d1", "2023-07-14T18:05:09.000Z", fav: true, name: "IMG_1.jpg", stack: "s");
        Exif("d1", """{"fileSizeInByte":123456,"make":"Canon ","model":"EOS R6","latitude":55.7,"rating":4,"description":"Дача"}""");
        Album("al", "A", Me, "d1");
        Album("al2", "B", Me, "d1");
        Person("p", "Анна", null, false, "d1");
        Asset("d2", null, video: true, w: 0, h: 0);
        Exif("d2", """{"make":"Canon"}""");
        Asset("d3", "2023-01-01", deleted: "2024-01-01");
        Asset("d4", "2023-01-01", owner: "other");

        var list = _db.GetDuplicateCandidates().OrderBy(p => p.Id).ToList();
        // d1's make loses its trailing space before it is joined with the model, and d1 counts 2
        // albums and 1 person. d2 has no date, name, size or model, so it falls back to
        // DateTime.MinValue, "", 0 and the make alone. Trashed d3 and other-owned d4 are excluded.
        Assert.Equal(
            [
                new DupPhoto("d1", "IMG_1.jpg", new DateTime(2023, 7, 14, 18, 5, 9), 4000, 3000, false, 123456, "Canon EOS R6",
                    true, true, 4, "Дача", 2, 1, "s"),
                new DupPhoto("d2", "", DateTime.MinValue, 0, 0, true, 0, "Canon", false, false, null, "", 0, 0, null),
            ],
            list);
    }

    [Fact]
    public void Date_fix_job_proposes_the_date_from_the_file_name()
    {
        Asset("f1", "2024-06-01T09:00:00.000Z", name: "IMG_20190501_101500.jpg");
        Asset("f2", "2024-06-01", name: "DSC0001.jpg");
        Asset("f3", "2024-06-01");
        Asset("f4", "2024-06-01", name: "IMG_20190501_101500.jpg", deleted: "2024-07-01");
        Asset("f5", "2020-01-01", name: "2020-01-01.jpg");
        Asset("f6", "2024-06-01", name: "IMG_20190501_101500.jpg", owner: "other");

        // Only f1 needs a fix: f2's name holds no date, f3 has no name, f4 is trashed, f5's name
        // agrees with its date and f6 belongs to another user.
        var fix = Assert.Single(FileNameDates.FindFixes(_db.GetFileNamesAndDates(), new DateTime(2025, 1, 1)));
        Assert.Equal(("f1", new DateTime(2024, 6, 1, 9, 0, 0), new DateTime(2019, 5, 1, 10, 15, 0), true),
            (fix.Id, fix.Current, fix.Proposed, fix.Doubt is null));
        // A lookup by ids returns only f1 and f2, leaving out the nameless f3 and the trashed f4.
        Assert.Equal(["f1", "f2"], _db.GetFileNamesAndDates(["f1", "f2", "f3", "f4"]).Keys.Order());

        // Applying the fix writes the wall-clock time, so the job no longer proposes it.
        _db.SetDateTaken("f1", new DateTimeOffset(fix.Proposed, TimeSpan.FromHours(3)));
        // The +03:00 offset is not applied: 10:15 is stored as 10:15, not as 07:15 UTC.
        Assert.Equal(fix.Proposed, _db.GetFileNamesAndDates(["f1"])["f1"].DateTaken);
        Assert.Empty(FileNameDates.FindFixes(_db.GetFileNamesAndDates(), new DateTime(2025, 1, 1)));
    }

    [Theory]
    [InlineData(false, true, null, "x1 x2 x6")]
    [InlineData(true, true, null, "x1")]
    [InlineData(false, false, null, "x1 x2 x3 x6")]
    [InlineData(false, true, "2024-01-01", "x2 x6")]
    public void Auto_album_rule_is_kept_and_matches_its_photos(bool requireAll, bool photosOnly, string? from, string expected)
    {
        Asset("x1", "2023-06-01");
        Asset("x2", "2024-02-01");
        Asset("x3", "2024-03-01", video: true);
        Asset("x4", "2024-03-02", vis: "archive");
        Asset("x5", "2024-03-03", deleted: "2024-04-01");
        Asset("x6", "2024-04-01");
        // p1 is on x1 to x5 and p2 on x1 and x6. By default any one of the people is enough; with
        // RequireAll only x1, which has both, matches. Clearing PhotosOnly lets the video x3 in,
        // and a 2024 TakenFrom drops x1. Archived x4 and trashed x5 never match.
        Person("p1", "Анна", null, false, "x1", "x2", "x3", "x4", "x5");
        Person("p2", "Борис", null, false, "x1", "x6");
        // Rules live in a per-user file under the data directory.
        var path = AutoAlbumStore.PathFor(Path.Combine(_dir, "data"), Me);
        new AutoAlbumStore(path).Save(new AutoAlbumRule
        {
            AlbumId = "al", PersonIds = ["p1", "p2"], RequireAll = requireAll, PhotosOnly = photosOnly,
            TakenFrom = from is null ? null : DateOnly.Parse(from), Seen = ["x9"],
        });

        var rule = new AutoAlbumStore(path).Get("al")!;
        // Seen survives a save and a fresh load.
        Assert.Equal(["x9"], rule.Seen);
        Assert.Equal(expected, string.Join(" ", _db.AutoAlbumMatches(rule.Query)));
    }

    [Fact]
    public void Auto_album_store_keeps_one_rule_per_album_and_survives_a_broken_file()
    {
        var path = Path.Combine(_dir, "rules.json");
        var store = new AutoAlbumStore(path);
        store.Save(new AutoAlbumRule { AlbumId = "a", PersonIds = ["p1"] });
        store.Save(new AutoAlbumRule { AlbumId = "b" });
        store.Save(new AutoAlbumRule { AlbumId = "a", PersonIds = ["p2"] });
        // Saving a again replaces its rule and moves it behind b.
        Assert.Equal(["b:", "a:p2"], new AutoAlbumStore(path).All.Select(r => r.AlbumId + ":" + string.Join(",", r.PersonIds)));
        store.Remove("a");
        Assert.Null(new AutoAlbumStore(path).Get("a"));
        // A rule with no people matches nothing.
        Assert.Empty(_db.AutoAlbumMatches(new AutoAlbumQuery("b", [], false, true, null)));

        // A file that can't be read when first loaded is not taken for an empty one that the next save overwrites.
        var late = new AutoAlbumStore(path);
        // FileShare.None makes the store's first read fail with an IOException.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => late.Get("b"));
        late.Save(new AutoAlbumRule { AlbumId = "c" });
        // b from the file is still present after c is saved.
        Assert.Equal(["b", "c"], new AutoAlbumStore(path).All.Select(r => r.AlbumId));

        File.WriteAllText(path, "{ broken");
        // Unparseable JSON loads as an empty rule set.
        Assert.Empty(new AutoAlbumStore(path).All);
    }

    [Theory]
    [InlineData("2024-05-10T08:00:00.000Z", "2024-05-10T08:00:00")]
    [InlineData("2024-05-10T10:00:00+02:00", "2024-05-10T08:00:00")]
    [InlineData("2024-05-10", "2024-05-10T00:00:00")]
    [InlineData("вчера", null)]
    [InlineData(null, null)]
    public void ParseDate_reads_stored_times_as_utc(string? text, string? expected)
    {
        // Times with Z or an offset are converted to UTC, and a bare date becomes midnight UTC.
        // Unreadable text or null gives null.
        var parsed = LibraryDb.ParseDatePublic(text);
        Assert.Equal(expected, parsed?.ToString("s"));
        if (parsed is { } d) Assert.Equal(DateTimeKind.Utc, d.Kind);
    }
}
