/// <summary>
/// Holds a named block of bytes: a name string with its data array.
/// </summary>
class Stream_
{
    public string Name;
    public byte[] Daten;
}
