/// <summary>
/// Static settings: a culture taken from the current culture at startup, and extra library search
/// paths, empty by default.
/// </summary>
static class Config
{
    internal static System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    internal static string[] AdditionalLibPaths = new string[0];

}
