/*
 * Compares strings character by character ignoring case, but reads each pair of digit runs as
 * numbers. Leading zeros are skipped, a shorter run is smaller, and runs of equal length compare
 * digit by digit. Null sorts first.
 */
namespace MelbeFen.Desktop;

/// <summary>Orders text case-insensitively with digit runs compared by value ("Channel 2" before "Channel 10").</summary>
internal sealed class NaturalStringComparer : IComparer<string>
{
    public static NaturalStringComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                // Zeros are skipped only before another digit, so "007" compares as "7" and "000"
                // as "0".
                var startX = i; var startY = j;
                while (startX < x.Length - 1 && x[startX] == '0' && char.IsAsciiDigit(x[startX + 1])) startX++;
                while (startY < y.Length - 1 && y[startY] == '0' && char.IsAsciiDigit(y[startY + 1])) startY++;
                i = startX; j = startY;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                var lengths = (i - startX).CompareTo(j - startY);
                if (lengths != 0) return lengths;
                var digits = string.CompareOrdinal(x, startX, y, startY, i - startX);
                if (digits != 0) return digits;
                continue;
            }
            var characters = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (characters != 0) return characters;
            i++; j++;
        }
        var remaining = (x.Length - i).CompareTo(y.Length - j);
        // Strings equal under these rules, such as "a07" and "a7", are ordered ordinally, so
        // different strings never compare as 0.
        return remaining != 0 ? remaining : string.CompareOrdinal(x, y);
    }
}
