/*
 * Lists the kinds of status fields a footer item can show.
 */
namespace LargeFileViewer.Models;

public enum FooterItemType
{
    LineInfo,
    ColInfo,
    CharInfo,
    Offset,
    Selection,
    FileSize,
    Encoding,
    LineEnding,
}
