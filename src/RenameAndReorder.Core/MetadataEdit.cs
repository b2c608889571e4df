/*
 * Describes the photo fields that can be edited and checks a single requested edit against them.
 * FieldCatalog lists each editable ExifTool tag with its label, category and ExifTool type, and
 * flags whether it holds a time, a number or a list. Validate looks the edit's key up in the
 * catalog and rejects modes that don't fit the field and values that can't be read.
 */
using System.Globalization;

namespace RenameAndReorder.Core;

public enum EditMode { Set, ShiftTime, ShiftNumber, Remove }

/// <summary>One change to one field. ShiftTime values are seconds; ShiftNumber values are added to the raw number.</summary>
public sealed record MetadataEdit(string Key, EditMode Mode, string Value)
{
    public void Validate()
    {
        // The lookup ignores case. A key missing from the catalog is rejected before any other
        // check.
        var field = FieldCatalog.Find(Key) ?? throw new ArgumentException($"{Key} is not a field that Photo Time Fixer can write.");
        // Time shifts are allowed only on fields flagged IsTime, and number shifts only on fields
        // flagged IsNumeric.
        if ((Mode == EditMode.ShiftTime && !field.IsTime) || (Mode == EditMode.ShiftNumber && !field.IsNumeric))
            throw new ArgumentException($"{field.Label} cannot be shifted this way.");
        // Shift amounts are parsed with the invariant culture, so "-3600" and "1.5" are accepted.
        // The parsed number is discarded; only whether it parses matters here.
        if (Mode is EditMode.ShiftTime or EditMode.ShiftNumber && !decimal.TryParse(Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            throw new ArgumentException("Enter a signed number for the adjustment.");
        // Only Set on a time field has its value checked, through PhotoTime.Parse. Set on other
        // fields and Remove are not checked here.
        if (Mode == EditMode.Set && field.IsTime && PhotoTime.Parse(Value) is null)
            throw new ArgumentException("Use YYYY:MM:DD HH:mm:ss, optionally with .subseconds and a UTC offset such as -07:00.");
    }
}

public sealed record FileEditPlan(string Path, IReadOnlyList<MetadataEdit> Edits);

/// <summary>
/// Type holds ExifTool's type name as written in the catalog. IsList, IsTime and IsNumeric decide
/// which edit modes Validate allows.
/// </summary>
public sealed record MetadataField(string Key, string Label, string Category, string Type, bool IsList = false, bool IsTime = false, bool IsNumeric = false)
{
    /// <summary>
    /// Maps each stored value to its display label. Only Orientation fills it; every other field
    /// keeps the empty default.
    /// </summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();
}

/// <summary>The fields that can be edited, with ExifTool's own types.</summary>
public static class FieldCatalog
{
    public static IReadOnlyList<MetadataField> All { get; } =
    [
        new("Composite:SubSecDateTimeOriginal", "Capture time", "Date & time", "string", IsTime: true),
        new("Composite:SubSecCreateDate", "Digitized time", "Date & time", "string", IsTime: true),
        new("Composite:SubSecModifyDate", "Image modified time", "Date & time", "string", IsTime: true),
        new("ExifIFD:DateTimeOriginal", "Date/time original", "Date & time", "string[20]", IsTime: true),
        new("ExifIFD:CreateDate", "Create date", "Date & time", "string[20]", IsTime: true),
        new("IFD0:ModifyDate", "Modify date", "Date & time", "string[20]", IsTime: true),
        new("IFD0:Make", "Camera make", "Camera", "string"),
        new("IFD0:Model", "Camera model", "Camera", "string"),
        new("ExifIFD:LensModel", "Lens model", "Camera", "string"),
        new("ExifIFD:SerialNumber", "Camera serial number", "Camera", "string"),
        new("IFD0:Orientation", "Orientation", "Image", "int16u", IsNumeric: true)
        {
            Options = new Dictionary<string, string>
            {
                ["1"] = "Horizontal (normal)", ["2"] = "Mirror horizontal", ["3"] = "Rotate 180", ["4"] = "Mirror vertical",
                ["5"] = "Mirror horizontal and rotate 270 CW", ["6"] = "Rotate 90 CW", ["7"] = "Mirror horizontal and rotate 90 CW", ["8"] = "Rotate 270 CW"
            }
        },
        new("IFD0:Artist", "Artist", "Description", "string"),
        new("IFD0:Copyright", "Copyright", "Description", "string"),
        new("IFD0:ImageDescription", "Image description", "Description", "string"),
        new("XMP-dc:Title", "Title", "Description", "lang-alt"),
        new("XMP-dc:Description", "Description", "Description", "lang-alt"),
        new("XMP-dc:Subject", "Keywords", "Description", "string+", IsList: true),
        new("XMP-xmp:Rating", "Rating", "Description", "real", IsNumeric: true),
        new("ExifIFD:ISO", "ISO", "Exposure", "int16u", IsNumeric: true),
        new("ExifIFD:FNumber", "F-number", "Exposure", "rational64u", IsNumeric: true),
        new("ExifIFD:FocalLength", "Focal length", "Exposure", "rational64u", IsNumeric: true),
        new("ExifIFD:ExposureTime", "Exposure time", "Exposure", "rational64u", IsNumeric: true),
        new("GPS:GPSLatitude", "GPS latitude", "Location", "rational64u[3]", IsNumeric: true),
        new("GPS:GPSLongitude", "GPS longitude", "Location", "rational64u[3]", IsNumeric: true),
    ];

    /// <summary>
    /// Built once from All with keys compared ignoring case. A duplicate key in All would make this
    /// throw when the class first initializes.
    /// </summary>
    static readonly Dictionary<string, MetadataField> ByKey = All.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a key that isn't in the catalog.
    /// </summary>
    public static MetadataField? Find(string key) => ByKey.GetValueOrDefault(key);
}
