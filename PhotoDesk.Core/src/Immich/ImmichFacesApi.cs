using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

/// <summary>
/// A detected face rectangle in an asset's pixel space, with the person it
/// is assigned to (null when unassigned).
/// </summary>
public sealed record FaceBox(
    string? PersonId, int X1, int Y1, int X2, int Y2, int ImageWidth, int ImageHeight);

/// <summary>
/// Reads faces and similar people, and renames and merges people, through the client's JSON
/// helpers.
/// </summary>
public static class ImmichFacesApi
{
    /// <summary>
    /// The asset's detected faces: person id (null for an unassigned face)
    /// and the box in the frame's pixel space, as Immich computes it.
    /// /faces?id=.
    /// </summary>
    public static async Task<List<FaceBox>> GetFacesAsync(
        this ImmichClient client, string assetId, CancellationToken ct = default)
    {
        // The root is expected to be a JSON array. Any other shape makes EnumerateArray throw.
        using var doc = await client.GetJsonDocumentAsync($"faces?id={assetId}", ct)
            .ConfigureAwait(false);
        var result = new List<FaceBox>();
        foreach (var face in doc.RootElement.EnumerateArray())
        {
            // A missing person property and a non-object person, such as JSON null, both mean the
            // face is unassigned.
            string? personId = face.TryGetProperty("person", out var person)
                && person.ValueKind == JsonValueKind.Object
                    ? person.GetProperty("id").GetString()
                    : null;
            // Every box and size field is required. A missing field or a non-integer field throws
            // and fails the whole call.
            result.Add(new FaceBox(
                personId,
                face.GetProperty("boundingBoxX1").GetInt32(),
                face.GetProperty("boundingBoxY1").GetInt32(),
                face.GetProperty("boundingBoxX2").GetInt32(),
                face.GetProperty("boundingBoxY2").GetInt32(),
                face.GetProperty("imageWidth").GetInt32(),
                face.GetProperty("imageHeight").GetInt32()));
        }

        return result;
    }

    /// <summary>
    /// Ids of the people closest to a person id, in the server's order.
    /// /people?closestPersonId.
    /// </summary>
    public static async Task<List<string>> GetClosestPeopleAsync(
        this ImmichClient client, string personId, int count, CancellationToken ct)
    {
        // withHidden=true includes hidden people. size caps how many ids come back.
        using var doc = await client.GetJsonDocumentAsync(
            $"people?closestPersonId={personId}&withHidden=true&size={count}", ct).ConfigureAwait(false);
        // The ids are assumed to be non-null strings. A null id would enter the list as null
        // despite the ! operator.
        return doc.RootElement.GetProperty("people").EnumerateArray()
            .Select(p => p.GetProperty("id").GetString()!)
            .ToList();
    }

    /// <summary>
    /// Rename and/or re-date a person; a null date is sent as null.
    /// /people/{id}.
    /// </summary>
    public static Task UpdatePersonAsync(
        this ImmichClient client,
        string personId,
        string name,
        DateOnly? birthDate,
        CancellationToken ct = default)
        => client.SendAsync(
            HttpMethod.Put,
            $"people/{personId}",
            new Dictionary<string, object?>
            {
                ["name"] = name,
                ["birthDate"] = birthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            },
            ct);

    /// <summary>
    /// Merge the given people into the target.
    /// /people/{targetId}/merge.
    /// </summary>
    public static async Task MergePeopleAsync(
        this ImmichClient client, string targetId, IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        // The merge response is ignored. Only the completion of the call matters.
        using var doc = await client.PostJsonAsync(
            $"people/{targetId}/merge", new { ids }, ct).ConfigureAwait(false);
    }
}
