/*
 * An immutable pairing of a text encoding with its display label key.
 */
using System.Text;

namespace LargeFileViewer.Utils;

public sealed record EncodingEntry(Encoding Encoding, string LabelKey);
