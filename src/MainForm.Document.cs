using System.Text;
using LargeFileViewer.Core;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    /// <summary>
    /// Releases the document's file handle so the hex-edit save can rewrite the file. _document
    /// keeps the disposed instance, so its path and encoding stay readable until OpenDocumentOnly
    /// replaces it; the views are detached first so nothing reads from it meanwhile.
    /// </summary>
    private void CloseDocumentHandles()
    {
        InvalidateDocumentOperations();
        _textView.Folding = null;
        _foldingManager?.Stop();
        _textView.Document = null;
        _document?.Dispose();
    }

    /// <summary>
    /// Opens a new document for a path released by CloseDocumentHandles and rebinds the text, hex
    /// and filter views to it. Unlike OpenFile it touches no highlights, session or recent files.
    /// startAnalysis also starts the exact line count and folding, which only the text view needs.
    /// </summary>
    private void OpenDocumentOnly(string filePath, Encoding encoding, bool startAnalysis)
    {
        var doc = new LargeFileDocument(filePath, encoding);
        _document = doc;
        _textView.Document = doc;
        _textView.HighlightManager = _highlightManager;
        _hexView.TextEncoding = encoding;
        _filterView?.SetDocument(doc);
        if (startAnalysis)
        {
            doc.LineCountUpdated += (_, _) =>
            {
                if (IsHandleCreated)
                    BeginInvoke(() =>
                    {
                        if (!ReferenceEquals(_document, doc)) return;
                        _textView.RefreshLineNumberAreaWidth();
                        _textView.Invalidate();
                    });
            };
            doc.StartExactLineCount();
            StartFolding(filePath);
        }
        RefreshNavigatorContext();
        UpdateAllStatus();
    }
}
