/// <summary>
/// Slice quality; the first three index the presets, Custom starts from Standard.
/// </summary>
public enum SliceMode
{
    Fast,
    Standard,
    Optimal,
    Custom
}
