/*
 * Holds place identifiers as an immutable list that compares by content and is stored as a plain
 * JSON array. Every way in ends in Create or Empty: collection expressions, From, the implicit
 * conversion from an array, and the converter's Read. Create copies the input into a private array
 * and returns the shared Empty for empty input, and a null sequence or JSON null also becomes
 * Empty.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartInput.Core.Settings;

/// <summary>
/// An immutable list of place identifiers that is read and written as a JSON array.
/// </summary>
[JsonConverter(typeof(PlaceIdListJsonConverter))]
[CollectionBuilder(typeof(PlaceIdList), nameof(PlaceIdList.Create))]
public sealed class PlaceIdList : IReadOnlyList<string>, IEquatable<PlaceIdList>
{
    private readonly string[] _items;
    /// <summary>The empty list.</summary>
    public static PlaceIdList Empty { get; } = new([]);
    private PlaceIdList(string[] items) => _items = items;
    /// <summary>
    /// Copying the span means later changes to the caller's array never reach the list.
    /// </summary>
    public static PlaceIdList Create(ReadOnlySpan<string> items) =>
        items.IsEmpty ? Empty : new PlaceIdList(items.ToArray());
    /// <summary>
    /// Null entries in the sequence are copied as they are; the ! only silences the nullability
    /// warning.
    /// </summary>
    public static PlaceIdList From(IEnumerable<string?>? items) =>
        items is null ? Empty : Create(items.ToArray()!);
    public static implicit operator PlaceIdList(string?[] items) => From(items);
    public int Count => _items.Length;
    public string this[int index] => _items[index];
    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Equality is element by element in order, so ["a","b"] and ["b","a"] differ; the hash walks
    /// the same order with ordinal string hashing.
    /// </summary>
    public bool Equals(PlaceIdList? other) => other is not null && _items.AsSpan().SequenceEqual(other._items);
    public override bool Equals(object? obj) => Equals(obj as PlaceIdList);
    public override int GetHashCode()
    {
        var code = new HashCode();
        foreach (var item in _items) code.Add(item, StringComparer.Ordinal);
        return code.ToHashCode();
    }
    public override string ToString() => "[" + string.Join(",", _items) + "]";
}

/// <summary>Reads a JSON array (or null) into a <see cref="PlaceIdList"/> and writes it back as an array.</summary>
public sealed class PlaceIdListJsonConverter : JsonConverter<PlaceIdList>
{
    /// <summary>
    /// HandleNull makes the serializer call Read for a JSON null instead of assigning null, so a
    /// null array reads back as Empty.
    /// </summary>
    public override bool HandleNull => true;
    public override PlaceIdList Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return PlaceIdList.Empty;
        return PlaceIdList.From(JsonSerializer.Deserialize<string?[]>(ref reader, options));
    }
    public override void Write(Utf8JsonWriter writer, PlaceIdList value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var item in value ?? PlaceIdList.Empty) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}
