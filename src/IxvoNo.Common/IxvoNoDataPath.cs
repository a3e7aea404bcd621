namespace IxvoNo.Common;

/// <summary>
/// Folders of the IxvoNoData tree: env <c>IxvoNoData_dir</c>, else <c>IxvoNoData</c> in the user's home folder.
/// </summary>
public static class IxvoNoDataPath
{
    public static string OnnxModelsDir => Path.Combine(
        Environment.GetEnvironmentVariable("IxvoNoData_dir") is { Length: > 0 } s
            ? s
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IxvoNoData"),
        "onnx");
}
