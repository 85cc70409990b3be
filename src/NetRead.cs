using System.Collections.Generic;
using System.IO;

namespace PortalGun;

// Checks for values read from mode messages.
internal static class NetRead
{
    // a count that comes off the wire is checked against what is left of the message, each id
    // taking four bytes, so a broken message cannot ask for an unbounded allocation or loop
    public static List<int> Ids(BinaryReader r)
    {
        int count = r.ReadInt32();
        long left = r.BaseStream.Length - r.BaseStream.Position;
        // With 10 bytes left at most 2 ids fit; a count of 3 throws before anything is allocated.
        if (count < 0 || count > left / 4)
            throw new InvalidDataException($"a list of {count} ids in a message with {left} bytes left");
        List<int> ids = new(count);
        for (int i = 0; i < count; i++) ids.Add(r.ReadInt32());
        return ids;
    }

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    public static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    public static bool Finite(float x, float y, float z) => Finite(x) && Finite(y) && Finite(z);
}
