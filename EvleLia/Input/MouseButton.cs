namespace EvleLia.Input;

/// <summary>
/// Bir basili tutma anındaki farenin hangi butonada uygulanacağı.
/// </summary>
public enum MouseButton : byte
{
    /// <summary>
    /// Values are fixed byte codes; renumbering changes their meaning wherever the byte is stored
    /// or sent.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2
}
