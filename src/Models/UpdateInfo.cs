/*
 * Describes the latest release read from JSON, mapping lowercase field names to properties. Absent
 * fields keep their defaults: Version and Url are empty strings, the other strings are null,
 * Mandatory is false and Size is zero.
 */
using System.Text.Json.Serialization;

namespace WatermarkDesktop.Models;

/// <summary>
/// Метадані останньої версії застосунку, отримані з серверу оновлень.
/// </summary>
public class UpdateInfo
{
    /// <summary>Номер версії, наприклад "1.4.0" або "v1.4.0".</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>Пряме посилання на інсталяційний файл (.exe) або архів (.zip).</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>Контрольна сума файлу (SHA256, hex). Необов'язково, але рекомендовано.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    /// <summary>Короткий опис змін, що показується користувачу.</summary>
    [JsonPropertyName("notes")]
    public string Notes { get; set; }

    /// <summary>Обов'язкове оновлення.</summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>Розмір файлу в байтах (необов'язково, для індикатора прогресу).</summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Тип завантаженого файлу: "installer" — інсталяційний файл (за замовчуванням),
    /// "zip" — архів з файлами застосунку, "exe" — окремий файл застосунку.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    /// <summary>Аргументи командного рядка для тихої інсталяції (необов'язково).</summary>
    [JsonPropertyName("installerArgs")]
    public string InstallerArgs { get; set; }

    [JsonIgnore]
    public Version ParsedVersion => UpdateService.ParseVersion(Version);
}
