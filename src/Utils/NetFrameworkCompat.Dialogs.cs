// .NET 8 members the dialogs use that .NET Framework 4.8 lacks (see NetFrameworkCompat.cs).
namespace LargeFileViewer;

public static class NetFrameworkCompatDialogs
{
    extension(string s)
    {
        public bool StartsWith(char value) => s.Length > 0 && s[0] == value;
    }
}
