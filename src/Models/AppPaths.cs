namespace WatermarkDesktop.Models;

/// <summary>
/// Where the program finds its shipped files (fonts, built-in templates, tools) and keeps its own (temp files, saved templates).
/// </summary>
public static class AppPaths
{
    public static string TempDirectory => Path.Combine(Path.GetTempPath(), "WatermarkDesktop");

    public static string FontsDirectory => Resource("Assets", "Fonts");

    public static string BuiltInTemplates => Resource("Assets", "Templates", "BuiltInTemplates.txt");

    public static string SavedTemplates => DataFile("SavedTemplates.txt");

    public static string SavedTemplateSettings => DataFile("SavedTemplateSettings.json");

    public static string Resource(params string[] parts) => Path.Combine([AppContext.BaseDirectory, .. parts]);

    public static string TempFile(string name) => Path.Combine(Directory.CreateDirectory(TempDirectory).FullName, name);

    public static string DataFile(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WatermarkDesktop");
        return Path.Combine(Directory.CreateDirectory(folder).FullName, name);
    }

    public static string FontFile(string relative) => Path.Combine(FontsDirectory, relative);

    /// <summary>
    /// A new text carries no face file (an empty FontFamily) until a font or style is picked, and the editor shows it
    /// in the font's Regular face, so that is the face it is written in.
    /// </summary>
    public static string FontAsset(string fontName, string fileName) => $"{fontName}/{(fileName is "" ? "Regular.otf" : fileName)}";

    public static string FallbackFontAsset(string fileName) => FontAsset("Times New Roman", fileName);
}
