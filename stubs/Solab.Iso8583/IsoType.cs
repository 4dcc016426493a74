// Stand-in for the ISO 8583 library's field types (Solab.Iso8583.IsoType): only the types
// that the BOB format files and BOBTCPService use.
namespace Solab.Iso8583
{
    /// <summary>
    /// How a field is written: fixed-length NUMERIC (zero-padded on the left) and ALPHA
    /// (space-padded on the right), or variable-length LLVAR / LLLVAR (2 / 3 ASCII digits
    /// of length before the value).
    /// </summary>
    public enum IsoType
    {
        NUMERIC,
        ALPHA,
        LLVAR,
        LLLVAR
    }
}
