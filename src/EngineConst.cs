namespace RollSmith;

/// <summary>Fixed values of the printer engine.</summary>
internal static class EngineConst
{
    /// <summary>
    /// The auto power-off steps, in the printer's order: item i is (i + 1) × 15 minutes. Each is
    /// also the suffix of its text key "dev.shutdown.&lt;mode&gt;".
    /// </summary>
    public static readonly string[] ShutdownModes = { "15min", "30min", "45min", "60min" };
}
