/*
 * Scales an NV12 frame, a full-size luma plane followed by a half-size plane of interleaved U/V
 * byte pairs, into another NV12 buffer. It can rotate by a right angle while keeping the aspect
 * ratio, and centres the picture on a black, neutral-chroma background. ResizeToFit checks the
 * buffers, then either copies them, halves them directly, or builds one Plane for luma and one for
 * chroma, reused until the size/rotation tuple changes. Each Plane precomputes horizontal and
 * vertical Axis tap tables in fixed point with weights summing to One. It filters source rows
 * horizontally into a small ring cache, sums them vertically, and writes each output row either
 * straight or transposed. A rotation of 180 needs no transpose: the Plane walks the source
 * backwards from its last sample.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TeltaRia.Video;

/// <summary>Aspect-preserving NV12 resampler, correct source rotation and centered black letterbox.</summary>
public sealed class Nv12Resampler
{
    /// <summary>
    /// Key for the cached planes and placement below; a call with a different tuple rebuilds all of
    /// them.
    /// </summary>
    private (int Width, int Height, int TargetWidth, int TargetHeight, int Rotation) geometry;
    private Plane? luma;
    private Plane? chroma;
    /// <summary>
    /// Size of the drawn picture and its top-left corner in luma pixels, all kept even so the
    /// half-size chroma plane lines up exactly.
    /// </summary>
    private int drawWidth;
    private int drawHeight;
    private int left;
    private int top;

    public void ResizeToFit(
        byte[] source, int width, int height, byte[] target, int targetWidth, int targetHeight,
        int rotation = 0, byte blackLevel = 16)
    {
        // Even sizes are required because every chroma sample covers 2x2 luma samples; both
        // lengths must be exactly width*height*3/2, e.g. 1920x1080 needs 3110400 bytes.
        if (width is < 2 or > 3840 || height is < 2 or > 2160 ||
            targetWidth is < 2 or > 3840 || targetHeight is < 2 or > 2160 ||
            ((width | height | targetWidth | targetHeight) & 1) != 0 ||
            source.Length != width * height * 3 / 2 ||
            target.Length != targetWidth * targetHeight * 3 / 2 ||
            rotation is not (0 or 90 or 180 or 270))
        {
            throw new ArgumentException("NV12 buffers require valid even dimensions and a right-angle rotation.");
        }

        // Same size and no rotation means the output equals the input, so no filtering or
        // letterbox is needed.
        if (rotation == 0 && width == targetWidth && height == targetHeight)
        {
            source.CopyTo(target, 0);
            return;
        }
        // An exact 2:1 reduction, such as 1920x1080 to 960x540, skips the general filter and
        // averages each 2x2 block.
        if (rotation == 0 && width == targetWidth * 2 && height == targetHeight * 2)
        {
            ReduceHalf(source, width, height, target, targetWidth, targetHeight);
            return;
        }

        var request = (width, height, targetWidth, targetHeight, rotation);
        // Plane construction allocates tap tables and caches, so it happens on the first call or
        // when the requested geometry differs from the stored one.
        if (luma == null || request != geometry)
        {
            var transposed = rotation is 90 or 270;
            // For 90 and 270 the picture is shown on its side, so the source width and height swap
            // roles when fitting.
            var displayWidth = transposed ? height : width;
            var displayHeight = transposed ? width : height;
            // The smaller ratio makes the picture fit both ways. Example: 1920x1080 into 1280x1024
            // gives scale min(0.667, 0.948) = 0.667 and a 1280x720 picture.
            var scale = Math.Min((double)targetWidth / displayWidth, (double)targetHeight / displayHeight);
            // Rotated sizes are truncated rather than rounded; the & ~1 clears the low bit to keep
            // the size even, and Math.Max keeps at least one chroma sample.
            drawWidth = Math.Max(2, ((rotation == 0 ? (int)Math.Round(displayWidth * scale) : (int)(displayWidth * scale)) & ~1));
            drawHeight = Math.Max(2, ((rotation == 0 ? (int)Math.Round(displayHeight * scale) : (int)(displayHeight * scale)) & ~1));
            // Centring offsets are also forced even. In the 1280x720 example, left = 0 and top =
            // (1024 - 720) / 2 = 152.
            left = ((targetWidth - drawWidth) / 2) & ~1;
            top = ((targetHeight - drawHeight) / 2) & ~1;
            luma = new Plane(width, height, width, 1, 0, drawWidth, drawHeight, rotation);
            // Chroma rows hold width bytes of U/V pairs, so the stride equals the luma width,
            // samples are 2 bytes apart, and the plane starts after the width*height luma bytes.
            chroma = new Plane(width / 2, height / 2, width, 2, width * height, drawWidth / 2, drawHeight / 2, rotation);
            geometry = request;
        }

        // The whole target is cleared first so the letterbox bars have blackLevel luma and 128
        // chroma, the neutral value for no colour.
        target.AsSpan(0, targetWidth * targetHeight).Fill(blackLevel);
        target.AsSpan(targetWidth * targetHeight, targetWidth * targetHeight / 2).Fill(128);
        luma.Apply(source, target, top * targetWidth + left, targetWidth);
        // The chroma rectangle starts at chroma row top/2, and its byte column is left because
        // each chroma sample spans two luma columns and two bytes.
        chroma!.Apply(source, target, targetWidth * targetHeight + (top / 2) * targetWidth + left, targetWidth);
    }

    /// <summary>Two-times orientation-preserving NV12 reduction with exact rounded 2x2 averaging.</summary>
    private static void ReduceHalf(
        byte[] source, int width, int height, byte[] target, int targetWidth, int targetHeight)
    {
        // Works through raw references to skip per-element bounds checks; the length checks in
        // ResizeToFit are what keep every index inside both buffers.
        ref byte bits = ref MemoryMarshal.GetReference(source.AsSpan());
        ref byte output = ref MemoryMarshal.GetReference(target.AsSpan());
        for (var targetRow = 0; targetRow < targetHeight; ++targetRow)
        {
            var source0 = targetRow * 2 * width;
            var row = targetRow * targetWidth;
            for (var column = 0; column < targetWidth; ++column)
            {
                var sourceColumn = source0 + column * 2;
                // Addition binds tighter than the shift, so this is (sum + 2) >> 2, a rounded
                // mean; e.g. 10, 11, 12, 13 sum to 46, and (46 + 2) >> 2 = 12.
                Unsafe.Add(ref output, row + column) = unchecked((byte)(
                    Unsafe.Add(ref bits, sourceColumn) + Unsafe.Add(ref bits, sourceColumn + 1) +
                    Unsafe.Add(ref bits, sourceColumn + width) + Unsafe.Add(ref bits, sourceColumn + width + 1) + 2 >> 2));
            }
        }
        // Chroma rows are half as many; each output row reads source chroma rows 2*targetRow and
        // 2*targetRow + 1, which are width bytes apart.
        for (var targetRow = 0; targetRow < targetHeight / 2; ++targetRow)
        {
            var source0 = width * height + targetRow * 2 * width;
            var row = targetWidth * targetHeight + targetRow * targetWidth;
            for (var column = 0; column < targetWidth; column += 2)
            {
                // Bytes alternate U, V, so the two U samples in a row are at +0 and +2 and the two
                // V samples at +1 and +3; the row below adds width.
                var sourceColumn = source0 + column * 2;
                Unsafe.Add(ref output, row + column) = unchecked((byte)(
                    Unsafe.Add(ref bits, sourceColumn) + Unsafe.Add(ref bits, sourceColumn + 2) +
                    Unsafe.Add(ref bits, sourceColumn + width) + Unsafe.Add(ref bits, sourceColumn + width + 2) + 2 >> 2));
                Unsafe.Add(ref output, row + column + 1) = unchecked((byte)(
                    Unsafe.Add(ref bits, sourceColumn + 1) + Unsafe.Add(ref bits, sourceColumn + 3) +
                    Unsafe.Add(ref bits, sourceColumn + width + 1) + Unsafe.Add(ref bits, sourceColumn + width + 3) + 2 >> 2));
            }
        }
    }

    /// <summary>
    /// Fixed-point unit for all weights (2^14); each output sample's weights sum to this value on
    /// both axes.
    /// </summary>
    private const int One = 16384;

    /// <summary>
    /// Holds the resampling taps for one direction. Starts marks each output's range in the flat
    /// Offsets and Weights arrays: output i uses indices Starts[i] up to Starts[i+1]. Offsets are
    /// already multiplied by sourceStep.
    /// </summary>
    private sealed class Axis
    {
        internal readonly int[] Starts, Offsets, Weights;
        internal readonly BilinearTap[]? Bilinear;
        internal readonly int MaximumTaps;

        internal Axis(int source, int target, int sourceStep)
        {
            // One extra entry so the last output's range ends at Starts[target] without a special
            // case.
            Starts = new int[target + 1];
            var offsets = new List<int>(source + target * 2);
            var weights = new List<int>(source + target * 2);
            if (source <= target) Bilinear = new BilinearTap[target];
            for (var output = 0; output < target; ++output)
            {
                Starts[output] = offsets.Count;
                if (source > target)
                {
                    // Downscaling uses area averaging on a grid where each source sample spans
                    // target units and each output spans source units, so integer maths gives
                    // exact overlaps.
                    var start = (long)output * source;
                    var end = start + source;
                    var carried = 0;
                    for (var index = (int)(start / target); index <= (end - 1) / target; ++index)
                    {
                        // Rounds the running total of overlap instead of each piece, and subtracts
                        // what was already given, so the weights sum to exactly One. Example
                        // source 3, target 2, output 0: the totals are 10923 then 16384, so the
                        // weights are 10923 and 5461.
                        var assigned = (int)(((Math.Min(end, (long)(index + 1) * target) - start) * One + source / 2) / source);
                        Add(index, assigned - carried);
                        carried = assigned;
                    }
                }
                else
                {
                    // Upscaling is bilinear with sample centres aligned; positions are counted in
                    // 1/(2*target) steps of a source sample so they stay integers.
                    var scaled = target * 2;
                    // Works out (output + 0.5) * source / target - 0.5 in those steps and clamps
                    // it at the edges. Example source 2, target 4: the positions are 0, 2, 6, 10,
                    // clamped to 8, giving low 0, 0, 0, 1 with upper weights 0, 4096, 12288, 0.
                    var position = Math.Clamp((long)(2 * output + 1) * source - target, 0, (long)(source - 1) * scaled);
                    var low = (int)(position / scaled);
                    var upperWeight = (int)((position % scaled * One + target) / scaled);
                    Bilinear![output] = new(low * sourceStep, Math.Min(source - 1, low + 1) * sourceStep, upperWeight);
                    // When source equals target the upper weight is zero for every output, so Add
                    // leaves a single full-weight tap and the result is an identity.
                    Add(low, One - upperWeight);
                    Add(Math.Min(source - 1, low + 1), upperWeight);
                }
                // The largest tap count for any output sets how many filtered rows the Plane's
                // ring cache must hold.
                MaximumTaps = Math.Max(MaximumTaps, offsets.Count - Starts[output]);
            }
            Starts[target] = offsets.Count;
            Offsets = offsets.ToArray();
            Weights = weights.ToArray();

            // Drops zero weights so that the tap counts, and with them the cache size, only cover
            // samples that contribute.
            void Add(int index, int weight)
            {
                if (weight == 0) return;
                offsets.Add(index * sourceStep);
                weights.Add(weight);
            }
        }

        internal readonly record struct BilinearTap(int First, int Second, int Weight);
    }

    private sealed class Plane
    {
        private readonly Axis horizontal, vertical;
        /// <summary>
        /// columns and rows give the size of the filtered image in source orientation, which for 90
        /// and 270 is the drawn size with width and height swapped; rowLength counts bytes per row,
        /// covering both U and V for chroma.
        /// </summary>
        private readonly int components, columns, rows, origin, rowStep, rowLength, transposedRotation;
        private readonly int[] cachedRows, cache, accumulated;

        internal Plane(int width, int height, int stride, int components, int sourceBase,
            int columns, int rows, int rotation)
        {
            this.components = components;
            // 180 is kept out of this field because it needs no transpose.
            transposedRotation = rotation is 90 or 270 ? rotation : 0;
            this.columns = transposedRotation != 0 ? rows : columns;
            this.rows = transposedRotation != 0 ? columns : rows;
            rowLength = this.columns * components;
            var horizontalStep = rotation == 180 ? -components : components;
            rowStep = rotation == 180 ? -stride : stride;
            // For 180 the walk starts at the last sample of the last row, and the negative steps
            // move left and up. For chroma, (width - 1) * components lands on the last U byte.
            origin = sourceBase + (rotation == 180 ? (height - 1) * stride + (width - 1) * components : 0);
            horizontal = new(width, this.columns, horizontalStep);
            vertical = new(height, this.rows, 1);
            // Ring of filtered rows indexed by source row modulo its length. One output's taps are
            // consecutive rows no more than MaximumTaps in number, so they never collide in the
            // ring. Neighbouring outputs share rows, so each source row is usually filtered once.
            cachedRows = new int[vertical.MaximumTaps];
            cache = new int[cachedRows.Length * rowLength];
            accumulated = new int[rowLength];
        }

        internal void Apply(byte[] source, byte[] target, int targetBase, int targetStride)
        {
            // The source changes each call, so every cached row is marked empty; -1 never matches
            // a real row index.
            cachedRows.AsSpan().Fill(-1);
            for (var outputRow = 0; outputRow < rows; ++outputRow)
            {
                Array.Clear(accumulated, 0, accumulated.Length);
                for (var tap = vertical.Starts[outputRow]; tap < vertical.Starts[outputRow + 1]; ++tap)
                {
                    var sourceRow = vertical.Offsets[tap];
                    var cacheSlot = sourceRow % cachedRows.Length;
                    var cacheRow = cacheSlot * rowLength;
                    if (cachedRows[cacheSlot] != sourceRow)
                    {
                        FilterRow(source, origin + sourceRow * rowStep, cacheRow);
                        cachedRows[cacheSlot] = sourceRow;
                    }
                    var weight = vertical.Weights[tap];
                    var value = 0;
                    // Adds weight times the filtered row into the running totals, several ints per
                    // step; the scalar loop finishes the remainder or handles everything when SIMD
                    // is unavailable.
                    if (Vector.IsHardwareAccelerated)
                    {
                        var weights = new Vector<int>(weight);
                        for (; value <= rowLength - Vector<int>.Count; value += Vector<int>.Count)
                            (new Vector<int>(accumulated, value) +
                                new Vector<int>(cache, cacheRow + value) * weights).CopyTo(accumulated, value);
                    }
                    for (; value < rowLength; ++value)
                        accumulated[value] += cache[cacheRow + value] * weight;
                }

                var output = targetBase + outputRow * targetStride;
                // For 90 and 270, each computed row turns into one column of the target, written
                // one sample at a time.
                if (transposedRotation != 0)
                {
                    // With 90, source row r becomes target column rows - 1 - r, filled top to
                    // bottom; with 270 it becomes column r, filled bottom to top from row columns
                    // - 1.
                    var destination = targetBase + (transposedRotation == 90
                        ? (rows - 1 - outputRow) * components
                        : (columns - 1) * targetStride + outputRow * components);
                    var lineStep = transposedRotation == 90 ? targetStride : -targetStride;
                    ref var value = ref MemoryMarshal.GetReference(target.AsSpan());
                    for (var column = 0; column < columns; ++column)
                    {
                        // Totals carry 2^8 from the horizontal pass times 2^14 from the vertical
                        // weights; adding 2^21 and shifting by 22 rounds to the nearest byte.
                        Unsafe.Add(ref value, destination) = (byte)(accumulated[column * components] + (1 << 21) >> 22);
                        if (components == 2) Unsafe.Add(ref value, destination + 1) =
                            (byte)(accumulated[column * components + 1] + (1 << 21) >> 22);
                        destination += lineStep;
                    }
                    continue;
                }

                var index = 0;
                if (Vector.IsHardwareAccelerated)
                {
                    // Dividing by 2^22 matches the scalar shift because the totals are never
                    // negative.
                    var rounding = new Vector<int>(1 << 21); var shift = new Vector<int>(1 << 22);
                    const int vectors = 4;
                    for (var width = Vector<int>.Count; index <= rowLength - width * vectors; index += width * vectors)
                    {
                        var first = (new Vector<int>(accumulated, index) + rounding) / shift;
                        var second = (new Vector<int>(accumulated, index + width) + rounding) / shift;
                        var third = (new Vector<int>(accumulated, index + width * 2) + rounding) / shift;
                        var fourth = (new Vector<int>(accumulated, index + width * 3) + rounding) / shift;
                        // Two narrowing steps turn four int vectors into one byte vector; each
                        // value already fits in a byte, so nothing is cut off.
                        Vector.Narrow(Vector.Narrow(Vector.AsVectorUInt32(first), Vector.AsVectorUInt32(second)),
                            Vector.Narrow(Vector.AsVectorUInt32(third), Vector.AsVectorUInt32(fourth)))
                            .CopyTo(target, output + index);
                    }
                }
                for (; index < rowLength; ++index) target[output + index] =
                    (byte)(accumulated[index] + (1 << 21) >> 22);
            }
        }

        /// <summary>
        /// Filters one source row horizontally into the cache at offset output. The results keep 8
        /// fractional bits: a sum of byte times weight over a total weight of 2^14, shifted right
        /// by 6.
        /// </summary>
        private void FilterRow(byte[] source, int sourceRow, int output)
        {
            ref var bits = ref MemoryMarshal.GetReference(source.AsSpan());
            ref var cacheValue = ref MemoryMarshal.GetReference(cache.AsSpan());
            var bilinear = horizontal.Bilinear;
            // Bilinear is present only when this axis is upscaled; each output then needs two
            // reads and one multiply instead of walking the general tap list.
            if (bilinear != null)
            {
                foreach (var tap in bilinear)
                {
                    var start = Unsafe.Add(ref bits, sourceRow + tap.First);
                    var end = Unsafe.Add(ref bits, sourceRow + tap.Second);
                    // start * One + (end - start) * weight blends the two samples; shifting by 6
                    // with +32 leaves the same 2^8 scale as the general path.
                    Unsafe.Add(ref cacheValue, output++) = (start * One + (end - start) * tap.Weight + 32) >> 6;
                    if (components == 2)
                    {
                        start = Unsafe.Add(ref bits, sourceRow + tap.First + 1);
                        end = Unsafe.Add(ref bits, sourceRow + tap.Second + 1);
                        Unsafe.Add(ref cacheValue, output++) = (start * One + (end - start) * tap.Weight + 32) >> 6;
                    }
                }
                return;
            }

            ref var offsets = ref MemoryMarshal.GetReference(horizontal.Offsets.AsSpan());
            ref var weights = ref MemoryMarshal.GetReference(horizontal.Weights.AsSpan());
            for (var column = 0; column < columns; ++column)
            {
                var value = 0;
                var alternate = 0;
                for (var tap = horizontal.Starts[column]; tap < horizontal.Starts[column + 1]; ++tap)
                {
                    var sourceIndex = sourceRow + Unsafe.Add(ref offsets, tap);
                    var weight = Unsafe.Add(ref weights, tap);
                    value += Unsafe.Add(ref bits, sourceIndex) * weight;
                    if (components == 2) alternate += Unsafe.Add(ref bits, sourceIndex + 1) * weight;
                }
                // The same rounding as the bilinear path. For chroma, U and V share offsets and
                // weights, and V sits one byte after U.
                Unsafe.Add(ref cacheValue, output++) = (value + (1 << 5)) >> 6;
                if (components == 2) Unsafe.Add(ref cacheValue, output++) = (alternate + (1 << 5)) >> 6;
            }
        }
    }
}
