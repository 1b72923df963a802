/*
 * Flattens any settings object into dotted key/value strings. The object is serialized with its
 * runtime type and enums as names, parsed back as a JsonDocument, and Walk recurses through it,
 * building each key from the path. For example, {"Input":{"Mode":"Kana","Profiles":[]}} with no
 * prefix gives Input.Mode=Kana and Input.Profiles=[]. Keys compare ordinally, so differently cased
 * keys stay distinct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// 設定を、差分を比べやすいフラットなキー値の組にする。
///
/// なぜ自前でフィールドを列挙せず JsonSerializer で直列化するか: Settings のネスト全体を手で
/// 列挙すると必ずどこかで漏れ、漏れたキーは差分に現れないため、漏れていること自体に気付けない。
/// シリアライズに任せれば、新しく足した設定も自動で入る。
///
/// 文字列値は引用符を外す。列挙値などを JSON のまま見せると差分が引用符だけになり読めない。
/// </summary>
public static class SettingsSnapshot
{
    /// <summary>
    /// The enum converter writes enum names instead of numbers. IncludeFields false limits the
    /// output to properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        IncludeFields = false,
    };

    public static Dictionary<string, string> Flatten(object settings, string prefix = "")
    {
        // 呼ぶ側が prefix に "." を付けて渡すと、組み立てる際の "." と重なって ".." になり、
        // どの差分とも照合できないキーになる。受け取る側で末尾の "." を落とす。
        prefix = prefix.TrimEnd('.');
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // The runtime type is passed so that properties of a derived type are included. settings
        // must not be null, since GetType is called on it.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(settings, settings.GetType(), Options));
        Walk(document.RootElement, prefix, values);
        return values;
    }

    /// <summary>
    /// If the root is a scalar, its key is the prefix, which may be empty.
    /// </summary>
    private static void Walk(JsonElement element, string path, Dictionary<string, string> into)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Walk(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, into);
                break;

            // 配列の要素は添字を角括弧で付ける (例: profiles[2])。空の配列は "[]" として残す。
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                    Walk(item, path + "[" + (index++).ToString(CultureInfo.InvariantCulture) + "]", into);
                // A non-empty array gets no entry of its own, only its elements do.
                if (index == 0)
                    into[path] = "[]";
                break;

            case JsonValueKind.String:
                into[path] = element.GetString() ?? string.Empty;
                break;

            case JsonValueKind.Null:
                into[path] = "null";
                break;

            default:
                // Numbers and booleans keep their raw JSON text, such as 1.5 or true.
                into[path] = element.GetRawText();
                break;
        }
    }
}
