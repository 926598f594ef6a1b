/*
 * Converts between zero-based register addresses and the conventional text form, which is an area
 * digit in front of a one-based number. For example, Holding 0 is 40001.
 */
namespace Fieldbench.Core.Modbus;

public enum Area { Holding, Input, Coils, Discrete }

public static class ModbusAddress
{
    private static char Prefix(Area a) => a switch
    {
        Area.Holding => '4',
        Area.Input => '3',
        Area.Coils => '0',
        _ => '1',
    };

    public static string Format(Area a, ushort address)
    {
        var n = address + 1;
        // Numbers above 9999 take five digits, so Holding 9999 becomes 410000.
        return n <= 9999 ? Prefix(a) + n.ToString("D4") : Prefix(a) + n.ToString("D5");
    }

    public static bool TryParse(string text, out Area area, out ushort address)
    {
        area = Area.Holding;
        address = 0;
        text = text?.Trim() ?? "";
        if (text.Length is not (5 or 6)) return false;
        foreach (var c in text) if (c is < '0' or > '9') return false;
        switch (text[0])
        {
            case '4': area = Area.Holding; break;
            case '3': area = Area.Input; break;
            case '0': area = Area.Coils; break;
            case '1': area = Area.Discrete; break;
            default: return false;
        }
        var n = int.Parse(text[1..]);
        // The digits after the area digit must make 1–65536. For example, "465536" gives address
        // 65535.
        if (n < 1 || n > 65536) return false;
        address = (ushort)(n - 1);
        return true;
    }
}
