using System.Text.Json;

namespace QuariMex.Client;

internal static class JsonElementExtensions {
    /// <summary>
    /// True only when the property is a JSON boolean; value is then its value.
    /// </summary>
    public static bool Bool(this JsonElement element, string name, out bool value) {
        var found = element.TryGetProperty(name, out var item)
            && item.ValueKind is JsonValueKind.True or JsonValueKind.False;
        value = found && item.GetBoolean();
        return found;
    }
}
