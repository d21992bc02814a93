/*
 * Declares a load/save contract for app preferences and two enums describing print rows and page
 * orientation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTix.App.Presentation;

public interface IAppPreferencesStore
{
    AppPreferences Load();
    void Save(AppPreferences value);
}

public enum PrintRowKind
{
    Text = 0,
    TableHeader = 1,
    Detail = 2,
    Signature = 3
}

/// <summary>
/// Orientation is written to JSON by member name, so renaming a member would stop previously saved
/// values from reading back.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PrintOrientation>))]
public enum PrintOrientation
{
    Portrait = 0,
    Landscape = 1
}
