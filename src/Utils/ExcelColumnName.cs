/*
 * Converts a zero-based column index to letters: 0→A, 25→Z, 26→AA.
 */
using System.Text;

namespace LargeFileViewer.Utils;

public static class ExcelColumnName
{
    public static string Get(int colIndex)
    {
        var sb = new StringBuilder();
        for (int b = colIndex + 1; b > 0; b /= 26)
        {
            b--;
            sb.Insert(0, (char)('A' + b % 26));
        }
        return sb.ToString();
    }
}
