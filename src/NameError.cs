/// <summary>
/// Reasons a name is refused, NoError for none, as a byte.
/// </summary>
public enum NameError : byte
{
    NoError,
    BadCharacters,
    Existing,
    ToLong
}
