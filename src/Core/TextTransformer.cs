namespace LargeFileViewer.Core;

public enum TextTransformType
{
    Base64Encode,
    Base64Decode,
    UrlEncode,
    UrlDecode,
    HexEncode,
    HexDecode,
    ToUpper,
    ToLower,
    Sha256,
    Md5,
    UnixToDatetime,
}

public static class TextTransformer
{
}
