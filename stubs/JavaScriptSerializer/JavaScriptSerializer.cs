// Stand-in for the .NET Framework's System.Web.Script.Serialization.JavaScriptSerializer
// (System.Web.Extensions), which no package serves for .NET 10. It holds only the members the
// program calls and hands the work on to System.Text.Json. The program's settings, journals and
// records keep their data in public fields, so fields are read and written as well as properties,
// and names match without regard to case, as the Framework class matches them.
using System.Text.Json;

namespace System.Web.Script.Serialization;

internal sealed class JavaScriptSerializer
{
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    /// <summary>The longest JSON text, in characters, that is read or written. The Framework's default is 2,097,152.</summary>
    public int MaxJsonLength { get; set; } = 2097152;

    public string Serialize(object obj)
    {
        string json = JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);
        if (json.Length > MaxJsonLength) throw new InvalidOperationException("The JSON text is longer than MaxJsonLength.");
        return json;
    }

    public T Deserialize<T>(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Length > MaxJsonLength) throw new ArgumentException("The JSON text is longer than MaxJsonLength.", nameof(input));
        return JsonSerializer.Deserialize<T>(input, Options)!;
    }
}
