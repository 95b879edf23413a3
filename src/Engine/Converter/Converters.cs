/*
 * Converts byte arrays to strings and back with the ASCII encoding.
 */
using System.Text;

namespace GalmeVik.Engine.Converter;

internal class Converters
{
    public string ToAscii(byte[] data) => Encoding.ASCII.GetString(data);

    public byte[] FromAscii(string data) => Encoding.ASCII.GetBytes(data);
}
