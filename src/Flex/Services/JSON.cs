using System.Text.Json;

namespace Flex.Services;

/// <summary>Diagnostic JSON logging used by the calculation endpoints (JSON.Warn with PrettyOptions).</summary>
public static class JSON
{
    public static readonly JsonSerializerOptions PrettyOptions = new() { WriteIndented = true };

    public static void Warn(string message) => Serilog.Log.Warning("{Message}", message);
}
