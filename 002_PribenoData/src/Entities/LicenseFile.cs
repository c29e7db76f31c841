/*
 * Entity row that stores a licence file's raw text under an Id.
 */
namespace Pribeno.Data;

/// <summary>Gespeicherte Lizenzdatei.</summary>
public class LicenseFile
{
    public int Id { get; set; }
    public string Content { get; set; } = string.Empty;
}
