namespace OneMouse.Core
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(UseStringEnumConverter = true, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::OneMouse.Core.AppSettings))]
    internal partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
