/*
 * Declares the event data for a vi-style search, small record types that snapshot bookmarks,
 * selections and navigation state, and a scroll-info struct. It then adds the pixel measuring part
 * of a per-line layout cache. Prefix widths of the line's Text are measured through GDI, with tabs
 * snapped to tab stops, and results are cached by prefix length, by segment and by pixel target.
 * FindCharIndexForPixelWidth turns a pixel x into a character index by stepping forward, then
 * binary searching, then rounding to the nearest boundary.
 */
using System.Buffers;
using System.Text.Json;

namespace LargeFileViewer.Controls
{
    /// <summary>
    /// Carries the search pattern and whether the search runs forward.
    /// </summary>
    public sealed class ViSearchEventArgs : EventArgs
    {
        public string Pattern { get; }
        public bool Forward { get; }

        public ViSearchEventArgs(string pattern, bool forward)
        {
            Pattern = pattern;
            Forward = forward;
        }
    }

    public partial class LargeFileTextView : UserControl
    {
        /// <summary>
        /// Comment defaults to an empty string when a bookmark is created without one.
        /// </summary>
        private record BookmarkEntry(
            long Offset,
            long LineHint,
            string Preview,
            string Comment = "");

        /// <summary>
        /// As a record struct, two snapshots compare equal only when every field matches, so one ==
        /// check detects any change in the selection.
        /// </summary>
        private readonly record struct SelectionSignature(
            long? StartLine,
            int StartCol,
            long? EndLine,
            int EndCol,
            int CsvStart,
            int CsvEnd);

        private readonly record struct NavSignature(
            long? CaretLine,
            int CaretCol,
            long? EndLine,
            int EndCol,
            long FirstVisibleOffset);

        /// <summary>
        /// Fields follow the order of the Win32 SCROLLINFO structure, and a struct lays them out in
        /// declaration order, so reordering them would change the layout.
        /// </summary>
        private struct SCROLLINFO
        {
            public int cbSize;
            public int fMask;
            public int nMin;
            public int nMax;
            public int nPage;
            public int nPos;
            public int nTrackPos;
        }

        private sealed partial class LineLayoutCache
        {
            /// <summary>
            /// Returns the width of the first charCount characters and caches it. A cached exact
            /// length wins; otherwise the width is measured onward from a known shorter or equal
            /// prefix.
            /// </summary>
            private int MeasureAndCachePrefixWidthFromBase(int charCount, int baseIndex, int baseWidth)
            {
                // 직전에 잰 고정폭 길이라면 전체 접두 측정 없이 GDI 한 번만(클릭·좌우 캐럿 공통)
                charCount = Math.Max(0, Math.Min(charCount, Text.Length));
                if (charCount <= 0)
                {
                    return 0;
                }

                if (_prefixWidthCache.TryGetValue(charCount, out int exactWidth))
                {
                    return exactWidth;
                }

                // charCount < baseIndex 일 때 baseWidth는 "길이 baseIndex 접두"의 폭. 거기에
                // [baseIndex, charCount) 만 그대로 붙이면 ch/clðout 같은 ZWJ·결합 열에서 shaping이 깨져
                // 키보드 이동 시 캐럿이 튐. I-beam(MouseMove)도 이 경로라 동일하게 맞춤.
                if (charCount < baseIndex)
                {
                    // baseWidth covers a longer prefix than requested here, so another cached
                    // prefix is used as the starting point instead of cutting baseWidth.
                    int nearK = FindNearestCachedPrefix(charCount, out int nearP);
                    int fromNear = CacheMeasuredPrefixWidth(
                        charCount,
                        MeasureDeltaFromPrefix(nearK, nearP, charCount));
                    return fromNear;
                }

                return CacheMeasuredPrefixWidth(
                    charCount,
                    MeasureDeltaFromPrefix(baseIndex, baseWidth, charCount));
            }

            /// <summary>
            /// Extends a known prefix width from baseIndex to charCount. If baseIndex already
            /// reaches charCount, baseWidth comes back unchanged.
            /// </summary>
            private int MeasureDeltaFromPrefix(int baseIndex, int baseWidth, int charCount)
            {
                if (baseIndex >= charCount)
                {
                    return baseWidth;
                }

                if (!HasTabInRange(baseIndex, charCount))
                {
                    return baseWidth + MeasurePlainSegment(baseIndex, charCount);
                }

                // One tab stop spans _tabWidth spaces, for example 4 × 8 px = 32 px.
                int tabWidth = _owner._tabWidth * _owner._spaceWidth;
                int width = baseWidth;
                int cursor = baseIndex;
                int tabIndex = FindFirstTabSlotAtOrAfter(baseIndex);

                while (tabIndex >= 0 && tabIndex < _tabPositions.Length)
                {
                    int tabCharIndex = _tabPositions[tabIndex];
                    if (tabCharIndex >= charCount)
                    {
                        break;
                    }

                    if (tabCharIndex > cursor)
                    {
                        width += MeasurePlainSegment(cursor, tabCharIndex);
                    }

                    // Snaps to the next tab stop: with a 32 px stop, width 40 becomes 64, and
                    // width 64 becomes 96, so a tab sitting exactly on a stop still advances a
                    // full stop.
                    width = (width / tabWidth + 1) * tabWidth;
                    cursor = tabCharIndex + 1;
                    tabIndex++;
                }

                if (charCount > cursor)
                {
                    width += MeasurePlainSegment(cursor, charCount);
                }

                return width;
            }

            /// <summary>
            /// Measuring as a difference of prefixes keeps tab stops aligned to the line start. end
            /// is clamped to at least start, so the result is never negative.
            /// </summary>
            public int MeasureRangeWidth(int start, int end)
            {
                start = Math.Max(0, Math.Min(start, Text.Length));
                end = Math.Max(start, Math.Min(end, Text.Length));
                return MeasurePrefixWidth(end) - MeasurePrefixWidth(start);
            }

            public int MeasurePlainSegment(int start, int end)
            {
                if (start >= end)
                {
                    return 0;
                }

                // Packs start into the high 32 bits and end into the low 32 bits, so start 3 and
                // end 10 give one distinct key, (3 << 32) | 10.
                long segmentKey = (((long)start) << 32) | (uint)end;
                if (_segmentWidthCache.TryGetValue(segmentKey, out int cachedWidth))
                {
                    return cachedWidth;
                }

                int width = _owner.GdiMeasureSegment(Text, start, end);
                _segmentWidthCache[segmentKey] = width;
                return width;
            }

            /// <summary>
            /// Returns the character boundary whose prefix width is closest to targetWidth. Results
            /// are cached per target width.
            /// </summary>
            public int FindCharIndexForPixelWidth(int targetWidth)
            {
                if (Text.Length == 0 || targetWidth <= 0)
                {
                    return 0;
                }

                if (_pixelToCharCache.TryGetValue(targetWidth, out int cachedIndex))
                {
                    return cachedIndex;
                }

                int hi;
                if (_owner._charWidth > 0)
                {
                    // Estimates an upper index from the average character width, for example 100
                    // px / 8 px + 2 = 14.
                    hi = Math.Min(Text.Length, targetWidth / _owner._charWidth + 2);
                    // 넉넉한 prefix(최대 targetWidth)는 분당 GDI가 대문자 I-beam만큼 많아진다.
                    // 연속 I-beam은 직전 캐럿이 이미 앵커 근처라 소량만 측정하면 됨(클릭 1회는 기존과 동일 경로).
                    EnsurePrefixAnchorsUpTo(hi);
                }
                else
                {
                    hi = Text.Length;
                }

                int baseIndex = FindNearestCachedPrefixByWidth(targetWidth, out int baseWidth);
                if (baseIndex >= Text.Length)
                {
                    _pixelToCharCache[targetWidth] = Text.Length;
                    return Text.Length;
                }

                int low = baseIndex;
                // Starts probing at the estimate, or one character past the base when the estimate
                // is not beyond it.
                int probe = Math.Max(low, hi);
                if (probe <= low)
                {
                    probe = Math.Min(Text.Length, low + 1);
                }

                int probeWidth = MeasureAndCachePrefixWidthFromBase(probe, baseIndex, baseWidth);
                // Steps 128 characters at a time until the prefix exceeds the target or the text
                // ends.
                while (probe < Text.Length && probeWidth <= targetWidth)
                {
                    int nextProbe = Math.Min(Text.Length, probe + 128);
                    if (nextProbe == probe)
                    {
                        break;
                    }

                    probe = nextProbe;
                    probeWidth = MeasureAndCachePrefixWidthFromBase(probe, baseIndex, baseWidth);
                }

                int right = probe;
                while (low < right)
                {
                    // Rounds mid upward so that low = mid always moves forward and the loop ends.
                    int mid = (low + right + 1) / 2;
                    int width = MeasureAndCachePrefixWidthFromBase(mid, baseIndex, baseWidth);
                    if (width <= targetWidth)
                    {
                        low = mid;
                    }
                    else
                    {
                        right = mid - 1;
                    }
                }

                if (low < Text.Length)
                {
                    int leftWidth = MeasureAndCachePrefixWidthFromBase(low, baseIndex, baseWidth);
                    int rightWidth = MeasureAndCachePrefixWidthFromBase(low + 1, baseIndex, baseWidth);
                    // Moves to the next boundary only when it is strictly closer. With target 20,
                    // left 16 and right 24 the distances tie, so the left boundary is kept.
                    if ((targetWidth - leftWidth) > (rightWidth - targetWidth))
                    {
                        low++;
                    }
                }

                _pixelToCharCache[targetWidth] = low;
                return low;
            }

            /// <summary>
            /// Measures the whole line once and caches it. EndX offsets that width by the line's
            /// BaseX.
            /// </summary>
            public int FullWidth => _fullWidth ??= MeasurePrefixWidth(Text.Length);
            public int EndX => BaseX + FullWidth;
        }

    }
}
