/// <summary>
/// The launcher's shown state: progress (0 to 1), the progress line and the last error.
/// </summary>
public static class UpdateGlobalVariables
{
    public static float amount;
    public static string text;
    public static string errorText;
    public static uint errorCode;
}
