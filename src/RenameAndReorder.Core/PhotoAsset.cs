/*
 * Wraps one photo's ExifTool tag values and derives from them the capture time, the camera
 * identity, a warning and the display model. Lookups go through Get, which flattens JSON values to
 * text, and times are parsed by PhotoTime.Parse. PhotoTime holds a local clock reading with an
 * optional UTC offset, and gives sortable ticks and display text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

/// <summary>One photo as ExifTool reads it: every tag under its "Group:Name" key.</summary>
public sealed class PhotoAsset
{
    /// <summary>
    /// Capture-time tags in priority order: tags with subseconds first, then plain EXIF, then XMP.
    /// </summary>
    static readonly string[] CaptureKeys =
        ["Composite:SubSecDateTimeOriginal", "ExifIFD:DateTimeOriginal", "Composite:SubSecCreateDate", "ExifIFD:CreateDate", "XMP-xmp:CreateDate"];

    public required string Path { get; init; }
    public required Dictionary<string, JsonElement> Values { get; init; }
    public string? ManualCameraId { get; set; }
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Returns the first key whose text is non-empty, or an empty string when none is.
    /// </summary>
    public string First(params string[] keys) => keys.Select(Get).FirstOrDefault(v => v.Length > 0) ?? "";
    /// <summary>
    /// A missing key gives an empty string, so callers never see null.
    /// </summary>
    public string Get(string key) => Values.TryGetValue(key, out var value) ? Text(value) : "";
    public PhotoTime? Time(string key) => PhotoTime.Parse(Get(key));

    /// <summary>
    /// Uses the first capture key whose value parses as a time. A tag present in an unreadable
    /// format is skipped.
    /// </summary>
    public PhotoTime? Capture => CaptureKeys.Select(Time).FirstOrDefault(t => t is not null);
    public string CaptureText => Capture?.ToString() ?? "";
    public string Make => First("IFD0:Make", "XMP-tiff:Make");
    public string Model => First("IFD0:Model", "XMP-tiff:Model");
    public string Lens => First("ExifIFD:LensModel", "Canon:LensModel", "Sony:LensModel", "XMP-aux:Lens", "Display:Lens");
    public string Serial => First("ExifIFD:SerialNumber", "Canon:SerialNumber", "Nikon:SerialNumber", "Olympus:SerialNumber", "Sony:InternalSerialNumber", "XMP-aux:SerialNumber");

    /// <summary>
    /// A manual id always wins over the detected one.
    /// </summary>
    public string CameraId => ManualCameraId ?? DetectedCamera;
    string DetectedCamera
    {
        get
        {
            // Avoids repeating the make when the model already starts with it. For example, make
            // "Foo" with model "Foo X1" gives "Foo X1", while model "X1" gives "Foo X1". An empty
            // make matches any model, so the model alone is used.
            var body = Model.StartsWith(Make, StringComparison.OrdinalIgnoreCase) ? Model : $"{Make} {Model}".Trim();
            if (body.Length == 0) body = "Unknown camera";
            // A serial number is appended so that two bodies of the same model count as different
            // cameras, for example "Foo X1 #123".
            return Serial.Length > 0 ? $"{body} #{Serial}" : body;
        }
    }

    /// <summary>
    /// A missing capture time is reported in preference to a missing offset.
    /// </summary>
    public string Warning => Capture switch
    {
        null => "No capture time.",
        { Offset: null } => "No UTC offset recorded.",
        _ => ""
    };

    public Photo ToPhoto()
    {
        // Metadata splits each key at its first colon into group and tag. A key without a colon
        // becomes both the group and the tag.
        var photo = new Photo
        {
            Path = Path, CameraIdentity = CameraId, ManualCameraId = ManualCameraId, Warning = Warning,
            Metadata = [.. Values.Select(v => new MetadataValue(v.Key.Split(':')[0], v.Key[(v.Key.IndexOf(':') + 1)..], Text(v.Value)))]
        };
        // Time keys: "capture", "modified" from the file system, and "tag:" plus the key for every
        // other non-System tag that parses as a time.
        if (Capture is { } capture) photo.Times["capture"] = capture;
        if (Time("System:FileModifyDate") is { } modified) photo.Times["modified"] = modified;
        foreach (var key in Values.Keys.Where(k => !k.StartsWith("System:", StringComparison.OrdinalIgnoreCase)))
            if (Time(key) is { } time) photo.Times["tag:" + key] = time;
        return photo;
    }

    /// <summary>
    /// Arrays are joined with "; ", and numbers and booleans keep their raw JSON text.
    /// </summary>
    static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Array => string.Join("; ", value.EnumerateArray().Select(Text)),
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText()
    };
}

/// <summary>A recorded camera time: the local clock reading, subseconds included, and its UTC offset when one was saved.</summary>
public sealed record PhotoTime(DateTime Local, TimeSpan? Offset = null)
{
    /// <summary>
    /// Matches "YYYY:MM:DD HH:mm:ss" with optional fractional seconds and an optional "Z" or ±hh:mm
    /// offset, with nothing else on the line.
    /// </summary>
    static readonly Regex Format = new(@"^(\d{4}):(\d{2}):(\d{2}) (\d{2}):(\d{2}):(\d{2})(\.\d+)?(Z|[+-]\d{2}:\d{2})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// With offsets, this gives UTC ticks. For example, 12:00 at +02:00 sorts as 10:00. A missing
    /// offset uses assumedOffset, and without offsets the local ticks are returned as is.
    /// </summary>
    public long SortTicks(bool useOffsets, TimeSpan assumedOffset)
        => useOffsets ? Local.Ticks - (Offset ?? assumedOffset).Ticks : Local.Ticks;

    /// <summary>
    /// Trailing zero fractions are dropped. The offset's sign is written separately, and its
    /// magnitude is formatted from Duration.
    /// </summary>
    public override string ToString()
        => Local.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)
           + (Offset is { } offset ? $" {(offset < TimeSpan.Zero ? "-" : "+")}{offset.Duration():hh\\:mm}" : "");

    internal static PhotoTime? Parse(string text)
    {
        var match = Format.Match(text.Trim());
        if (!match.Success) return null;
        int Part(int group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        // A date the calendar rejects, such as month 13 or an all-zero date, throws in the
        // DateTime constructor and yields null.
        try
        {
            var local = new DateTime(Part(1), Part(2), Part(3), Part(4), Part(5), Part(6));
            if (match.Groups[7].Success)
                local = local.AddTicks(long.Parse(match.Groups[7].Value[1..].PadRight(7, '0')[..7], CultureInfo.InvariantCulture));
            // No zone gives no offset and "Z" gives zero. For example, "-07:00" gives minus 7
            // hours.
            TimeSpan? offset = match.Groups[8].Value switch
            {
                "" => null,
                "Z" => TimeSpan.Zero,
                var zone => (zone[0] == '-' ? -1 : 1) * new TimeSpan(int.Parse(zone[1..3], CultureInfo.InvariantCulture), int.Parse(zone[4..], CultureInfo.InvariantCulture), 0)
            };
            return new PhotoTime(local, offset);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
