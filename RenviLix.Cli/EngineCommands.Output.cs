using System.Text.Encodings.Web;
using System.Text.Json;
using RenviLix.Engine;

namespace RenviLix.Cli;

public static partial class EngineCommands
{
    private static readonly JsonSerializerOptions Output = new(EngineFiles.Json) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Writes the value to stdout as indented JSON and returns the success exit code.
    /// </summary>
    private static int Print(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, Output));
        return 0;
    }

    private static void WriteErr(Exception exception) => Console.Error.WriteLine(exception.Message);
}
