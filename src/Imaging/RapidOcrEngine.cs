/*
 * Turns a BGRA frame into text lines with word boxes by running two ONNX Runtime sessions that are
 * loaded once, lazily, behind Shared. Shared is null when the model files fail the hash check,
 * when the dictionary is absent or when loading throws, and UnavailableReason then holds the
 * cause. Recognize calls Detect, which bilinearly samples a normalised planar tensor and passes
 * the score map to ExtractBoxes. Each box is then looked up in a lock-guarded cache, and only the
 * misses go through RecognizeBatch and Decode. Lines are cached relative to their crop, so the
 * same content at a new position still hits, and the result is finally sorted into reading order.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Security.Cryptography;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

// ---------------------------------------------------------------------------
// Local recognition engine: the PP-OCRv4 detection and recognition models in
// ONNX form, run on ONNX Runtime. The models are verified by SHA-256 before
// they are loaded; the character dictionary comes from the recogniser's
// metadata.
//
// Detection scores a resized copy of the frame, groups connected pixels above
// the binary threshold into boxes, and unclips each box before mapping it back
// to frame pixels. Recognition runs in batches of eight line crops, sorted by
// aspect ratio so the crops in one batch are close in width. Per-line results
// are cached by the crop's size and pixel hash, so a line that is unchanged
// since the previous pass skips inference.
// ---------------------------------------------------------------------------
internal sealed partial class RapidOcrEngine : IDisposable
{
    /// <summary>
    /// Reported as the provider of every analysis returned by Recognize.
    /// </summary>
    public const string ProviderIdentifier = "rapidocr-pp-ocrv4";
    private const string DetectorFile = "ch_PP-OCRv4_det_infer.onnx";
    private const string RecognizerFile = "ch_PP-OCRv4_rec_infer.onnx";
    /// <summary>
    /// Expected hex SHA-256 digests of the two model files; a file that differs in any byte fails
    /// HashMatches and leaves the engine unavailable.
    /// </summary>
    private const string DetectorSha256 = "d2a7720d45a54257208b1e13e36a8479894cb74155a5efe29462512d42f49da9";
    private const string RecognizerSha256 = "48fc40f24f6d2a207a2b1091d3437eb3cc3eb6b676dc3ef9c37384005483683b";
    /// <summary>
    /// The longer frame side is scaled down to at most this many pixels before detection; smaller
    /// frames are never enlarged.
    /// </summary>
    public const int MaximumDetectionSide = 2560;
    /// <summary>
    /// Score-map cells above this value count as text pixels, while BoxThreshold applies to the
    /// mean score over a component's bounding rectangle.
    /// </summary>
    private const float BinaryThreshold = 0.3f;
    private const float BoxThreshold = 0.5f;
    private const float UnclipRatio = 1.6f;
    private const int MinimumBoxSide = 3;
    /// <summary>
    /// Every line crop is resized to this height, and its width follows its aspect ratio within the
    /// batch width bounds below.
    /// </summary>
    private const int RecognitionHeight = 48;
    private const int MinimumRecognitionWidth = 320;
    private const int MaximumRecognitionWidth = 3200;
    private const int RecognitionBatch = 8;
    /// <summary>
    /// Lines whose mean winning-class probability falls below this are dropped, and their crops are
    /// cached as empty.
    /// </summary>
    private const float MinimumLineConfidence = 0.5f;
    /// <summary>
    /// Applied per channel after bytes are scaled to 0..1; recognition uses a fixed 0.5 for both
    /// mean and deviation instead.
    /// </summary>
    private static readonly float[] DetectionMean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] DetectionStd = [0.229f, 0.224f, 0.225f];
    /// <summary>
    /// ExecutionAndPublication runs TryCreate at most once, so a null result from a failed load
    /// stays for the life of the process.
    /// </summary>
    private static readonly Lazy<RapidOcrEngine?> SharedEngine = new(TryCreate, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Written only by TryCreate on the paths that return null.
    /// </summary>
    private static string? _unavailableReason;

    // Input names resolved once from the loaded models.
    private readonly InferenceSession _detector;
    private readonly InferenceSession _recognizer;
    private readonly string _detectorInput;
    private readonly string _recognizerInput;
    /// <summary>
    /// Indexed by recognizer class: 0 is the CTC blank, then one entry per dictionary line, then a
    /// space.
    /// </summary>
    private readonly string[] _characters;

    // Per-line results, keyed by the size and pixel hash of the line crop.
    private const int LineCacheLimit = 8192;
    /// <summary>
    /// Every read and write locks on the dictionary itself; a null value records a crop that
    /// produced no acceptable line.
    /// </summary>
    private readonly Dictionary<CropKey, CapturedTextLine?> _lineCache = new();

    private RapidOcrEngine(InferenceSession detector, InferenceSession recognizer, string[] characters)
    {
        _detector = detector;
        _recognizer = recognizer;
        // Each model is fed through its first declared input, resolved here once instead of on
        // every run.
        _detectorInput = detector.InputMetadata.Keys.First();
        _recognizerInput = recognizer.InputMetadata.Keys.First();
        _characters = characters;
    }

    public static RapidOcrEngine? Shared => SharedEngine.Value;
    /// <summary>
    /// Falls back to a generic reason while no failure has been recorded.
    /// </summary>
    public static string UnavailableReason => _unavailableReason ?? "rapidocr-unavailable";

    public static string ModelDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Models", "RapidOCR");

    /// <summary>
    /// Checks only that the files exist; their content is verified in TryCreate.
    /// </summary>
    public static bool ModelsPresent =>
        File.Exists(Path.Combine(ModelDirectory, DetectorFile))
        && File.Exists(Path.Combine(ModelDirectory, RecognizerFile));

    /// <summary>
    /// Returns null instead of throwing for the listed load failures, after disposing any session
    /// it created.
    /// </summary>
    private static RapidOcrEngine? TryCreate()
    {
        InferenceSession? detector = null, recognizer = null;
        try
        {
            var detectorPath = Path.Combine(ModelDirectory, DetectorFile);
            var recognizerPath = Path.Combine(ModelDirectory, RecognizerFile);
            if (!HashMatches(detectorPath, DetectorSha256) || !HashMatches(recognizerPath, RecognizerSha256))
            {
                _unavailableReason = "rapidocr-model-missing-or-modified";
                return null;
            }
            using var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            };
            detector = new InferenceSession(detectorPath, options);
            recognizer = new InferenceSession(recognizerPath, options);
            if (!recognizer.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var dictionary) || string.IsNullOrEmpty(dictionary))
            {
                _unavailableReason = "rapidocr-dictionary-missing";
                // No engine owns these sessions on this path, so they are disposed here.
                detector.Dispose();
                recognizer.Dispose();
                return null;
            }
            // class 0 is the CTC blank; the last model class is a space
            var characters = new List<string> { string.Empty };
            // Stripping CR lets CRLF text split cleanly, and each remaining line becomes one
            // class; a dictionary of n lines yields n + 2 entries once the blank and the space are
            // included.
            characters.AddRange(dictionary.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n'));
            characters.Add(" ");
            return new RapidOcrEngine(detector, recognizer, [.. characters]);
        }
        catch (Exception exception) when (exception is OnnxRuntimeException or IOException or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException or TypeInitializationException)
        {
            // Null-conditional because the failure may occur before either session exists.
            detector?.Dispose();
            recognizer?.Dispose();
            _unavailableReason = "rapidocr-runtime-failure";
            return null;
        }
    }

    private static bool HashMatches(string path, string expected)
    {
        // A missing file counts as a mismatch, so missing and modified models share one
        // unavailable reason.
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        // ToHexString produces upper-case digits, which is why the comparison ignores case.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates the frame, detects boxes and serves each box from the cache when possible; it
    /// recognises the rest in batches and returns the lines in reading order. Two lines share a row
    /// when their tops differ by at most max(4, half the smaller height): tops 100 and 106 with
    /// heights of 20 give a tolerance of 10, so the lines are ordered by Left.
    /// </summary>
    public CapturedTextAnalysis Recognize(BgraFrame frame, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The long cast keeps width × height × 4 from overflowing int on large frames.
        if (frame.Width <= 0 || frame.Height <= 0 || frame.BgraPixels.Length < (long)frame.Width * frame.Height * 4)
            throw new ArgumentException("The frame is empty or smaller than its size.", nameof(frame));
        var boxes = Detect(frame, cancellation);
        var lines = new List<CapturedTextLine>(boxes.Count);
        var misses = new List<(ImagePixelRect Box, CropKey Key)>(boxes.Count);
        foreach (var box in boxes)
        {
            var key = CropKey.Of(frame, box);
            lock (_lineCache)
            {
                // A cached null means this crop was already found to hold no line, so it is
                // skipped without inference.
                if (_lineCache.TryGetValue(key, out var cached))
                {
                    // Cached bounds are crop-relative, so adding this box's origin places them
                    // correctly even if identical content has moved.
                    if (cached is not null) lines.Add(Translate(cached, box.Left, box.Top));
                    continue;
                }
            }
            // Keeps the key so that the result can be stored without hashing the crop again.
            misses.Add((box, key));
        }
        // Sorting by aspect ratio keeps the crops of one batch close in
        // width, so little of the padded batch width is wasted.
        misses.Sort((left, right) => Ratio(left.Box).CompareTo(Ratio(right.Box)));
        for (var start = 0; start < misses.Count; start += RecognitionBatch)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each window holds at most RecognitionBatch boxes; the last one may be shorter.
            var window = misses.Skip(start).Take(RecognitionBatch).ToArray();
            var recognized = RecognizeBatch(frame, window.Select(entry => entry.Box).ToArray());
            lock (_lineCache)
            {
                // Because this check comes before a batch is inserted, the cache peaks at
                // LineCacheLimit + RecognitionBatch entries before it is emptied.
                if (_lineCache.Count > LineCacheLimit) _lineCache.Clear();
                for (var index = 0; index < window.Length; index++)
                {
                    var origin = window[index].Box;
                    // Subtracting the origin stores crop-relative coordinates, which the Translate
                    // on a cache hit reverses.
                    _lineCache[window[index].Key] = recognized[index] is { } found
                        ? Translate(found, -origin.Left, -origin.Top)
                        : null;
                }
            }
            // Recognised lines are already in frame coordinates; the nulls are left out.
            lines.AddRange(recognized.OfType<CapturedTextLine>());
        }
        // Reading order: lines overlapping vertically, then left to right.
        lines.Sort((left, right) => Math.Abs(left.Bounds.Top - right.Bounds.Top) > Math.Max(4, Math.Min(left.Bounds.Height, right.Bounds.Height) / 2)
            ? left.Bounds.Top.CompareTo(right.Bounds.Top)
            : left.Bounds.Left.CompareTo(right.Bounds.Left));
        return new CapturedTextAnalysis(ProviderIdentifier, "zh-Hans-en", 0, lines);
    }

    // ---------------- detection ----------------

    private List<ImagePixelRect> Detect(BgraFrame frame, CancellationToken cancellation)
    {
        // Both sides round to multiples of 32, with a minimum of 32: 3840×2160 scales by 2/3 to
        // 2560×1440, and 100×50 stays at scale 1 but becomes 96×64.
        var scale = Math.Min(1.0, (double)MaximumDetectionSide / Math.Max(frame.Width, frame.Height));
        var width = Math.Max(32, (int)Math.Round(frame.Width * scale / 32) * 32);
        var height = Math.Max(32, (int)Math.Round(frame.Height * scale / 32) * 32);
        var tensor = new DenseTensor<float>([1, 3, height, width]);
        var pixels = frame.BgraPixels.Span;
        // Direct writes to the tensor's contiguous planar buffer.
        var tensorData = tensor.Buffer.Span;
        // Channels are stored as consecutive width × height planes, so a value sits at colour ×
        // planeSize + y × width + x.
        var planeSize = width * height;
        var frameX = (double)frame.Width / width;
        var frameY = (double)frame.Height / height;
        for (var y = 0; y < height; y++)
        {
            // Half-pixel centre mapping aligns pixel centres rather than corners, so a 2×
            // downscale samples halfway between two source rows.
            var sampleY = (y + 0.5) * frameY - 0.5;
            for (var x = 0; x < width; x++)
            {
                var sampleX = (x + 0.5) * frameX - 0.5;
                for (var colour = 0; colour < 3; colour++)
                {
                    // colour indexes the first three bytes of each four-byte pixel; the fourth
                    // byte is never read.
                    var normalized = Sample(pixels, frame.Width, frame.Height, sampleX, sampleY, colour) / 255f;
                    tensorData[colour * planeSize + y * width + x]
                        = (normalized - DetectionMean[colour]) / DetectionStd[colour];
                }
            }
        }
        cancellation.ThrowIfCancellationRequested();
        using var inputs = _detector.Run([NamedOnnxValue.CreateFromTensor(_detectorInput, tensor)]);
        var map = inputs[0].AsTensor<float>();
        // Uses the output's own last two dimensions rather than assuming that they equal the input
        // size.
        var rows = map.Dimensions[^2];
        var cols = map.Dimensions[^1];
        // flatten the [1,1,rows,cols] score map in row-major order
        var scores = map.ToArray();
        cancellation.ThrowIfCancellationRequested();
        // The scale factors convert score-map cells to frame pixels directly, so resizing never
        // has to be undone separately.
        return ExtractBoxes(scores, cols, rows, (double)frame.Width / cols, (double)frame.Height / rows, frame.Width, frame.Height);
    }

    /// <summary>
    /// Flood-fills each 8-connected region of above-threshold cells and keeps its bounding
    /// rectangle if it is wide enough and scores well enough. It then grows the rectangle by the
    /// unclip distance, scales it to the frame and clamps it to the frame bounds. map is row-major
    /// with width columns.
    /// </summary>
    internal static List<ImagePixelRect> ExtractBoxes(float[] map, int width, int height,
        double scaleX, double scaleY, int frameWidth, int frameHeight)
    {
        var boxes = new List<ImagePixelRect>();
        var visited = new bool[map.Length];
        var stack = new Stack<int>();
        for (var seed = 0; seed < map.Length; seed++)
        {
            // Each unvisited text cell starts a new component; the cells reached from it are
            // marked, so each component is emitted once.
            if (visited[seed] || map[seed] <= BinaryThreshold) continue;
            var minimumX = int.MaxValue; var minimumY = int.MaxValue; var maximumX = int.MinValue; var maximumY = int.MinValue;
            // Cells are marked when pushed, not when popped, so no cell enters the stack twice.
            visited[seed] = true; stack.Push(seed);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                var x = index % width; var y = index / width;
                minimumX = Math.Min(minimumX, x); maximumX = Math.Max(maximumX, x);
                minimumY = Math.Min(minimumY, y); maximumY = Math.Max(maximumY, y);
                for (var dy = -1; dy <= 1; dy++)
                {
                    var ny = y + dy;
                    if (ny < 0 || ny >= height) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        if (nx < 0 || nx >= width) continue;
                        var neighbor = ny * width + nx;
                        if (visited[neighbor] || map[neighbor] <= BinaryThreshold) continue;
                        visited[neighbor] = true; stack.Push(neighbor);
                    }
                }
            }
            var componentWidth = maximumX - minimumX + 1;
            var componentHeight = maximumY - minimumY + 1;
            // Measured in score-map cells, so components thinner than three cells are discarded as
            // noise.
            if (Math.Min(componentWidth, componentHeight) < MinimumBoxSide) continue;
            var sum = 0.0;
            for (var y = minimumY; y <= maximumY; y++)
                for (var x = minimumX; x <= maximumX; x++) sum += map[y * width + x];
            // The mean includes every cell of the bounding rectangle, including low-scoring ones,
            // so sparse or diagonal components score lower.
            if (sum / (componentWidth * componentHeight) < BoxThreshold) continue;
            // unclip by distance = area * ratio / perimeter along all four sides
            var distance = componentWidth * componentHeight * UnclipRatio / (2.0 * (componentWidth + componentHeight));
            var left = (minimumX - distance) * scaleX;
            var top = (minimumY - distance) * scaleY;
            var right = (maximumX + 1 + distance) * scaleX;
            var bottom = (maximumY + 1 + distance) * scaleY;
            // After scaling, boxes narrower or shorter than five frame pixels are dropped.
            if (Math.Min(right - left, bottom - top) < 5) continue;
            // Left and top are floored and right and bottom are ceiled, so rounding never shrinks
            // the box before it is clamped to the frame.
            boxes.Add(new ImagePixelRect(Math.Clamp((int)Math.Floor(left), 0, frameWidth),
                Math.Clamp((int)Math.Floor(top), 0, frameHeight),
                Math.Clamp((int)Math.Ceiling(right), 0, frameWidth),
                Math.Clamp((int)Math.Ceiling(bottom), 0, frameHeight)));
        }
        return boxes;
    }

    // ---------------- recognition ----------------

    private CapturedTextLine?[] RecognizeBatch(BgraFrame frame, ImagePixelRect[] boxes)
    {
        // The widest aspect ratio in the batch picks the batch width.
        var maximumRatio = boxes.Max(box => (double)box.Width / Math.Max(1, box.Height));
        // A 200×40 box has ratio 5, which gives 240, raised to the minimum of 320; the widest box
        // in the batch sets this for all of them.
        var recognitionWidth = Math.Clamp((int)Math.Ceiling(RecognitionHeight * maximumRatio), MinimumRecognitionWidth, MaximumRecognitionWidth);
        var tensor = new DenseTensor<float>([boxes.Length, 3, RecognitionHeight, recognitionWidth]);
        // As in detection, the planar tensor is written directly.
        var tensorData = tensor.Buffer.Span;
        var planeSize = RecognitionHeight * recognitionWidth;
        // Kept so that Decode can convert step positions back through each crop's own horizontal
        // scale.
        var resizedWidths = new int[boxes.Length];
        var pixels = frame.BgraPixels.Span;
        for (var index = 0; index < boxes.Length; index++)
        {
            var box = boxes[index];
            // crops keep their aspect ratio; the rest of the row stays padding
            var resizedWidth = Math.Clamp((int)Math.Ceiling((double)(RecognitionHeight * box.Width) / Math.Max(1, box.Height)), 1, recognitionWidth);
            resizedWidths[index] = resizedWidth;
            // Frame pixels per resized column, for example 200 / 240 ≈ 0.83.
            var inputUnitsPerBoxUnit = (double)box.Width / resizedWidth;
            var rowScale = (double)box.Height / RecognitionHeight;
            var item = index * 3 * planeSize;
            for (var y = 0; y < RecognitionHeight; y++)
            {
                var sampleY = box.Top + (y + 0.5) * rowScale - 0.5;
                for (var x = 0; x < resizedWidth; x++)
                {
                    var sampleX = box.Left + (x + 0.5) * inputUnitsPerBoxUnit - 0.5;
                    for (var colour = 0; colour < 3; colour++)
                    {
                        var normalized = Sample(pixels, frame.Width, frame.Height, sampleX, sampleY, colour) / 255f;
                        tensorData[item + colour * planeSize + y * recognitionWidth + x]
                            = (normalized - 0.5f) / 0.5f;
                    }
                }
            }
        }
        using var inputs = _recognizer.Run([NamedOnnxValue.CreateFromTensor(_recognizerInput, tensor)]);
        var output = inputs[0].AsTensor<float>();
        // The output is laid out as [batch, steps, classes], with one probability row per time
        // step.
        var steps = output.Dimensions[1];
        var classes = output.Dimensions[2];
        var probabilities = output.ToArray();
        var results = new CapturedTextLine?[boxes.Length];
        for (var index = 0; index < boxes.Length; index++)
            results[index] = Decode(probabilities, index, steps, classes, boxes[index], resizedWidths[index], recognitionWidth);
        return results;
    }

    // ---------------- per-line crop cache ----------------

    private static double Ratio(ImagePixelRect box) => (double)box.Width / Math.Max(1, box.Height);

    /// <summary>
    /// Moves a line and all its words by the same offset; the cache uses it in both directions.
    /// </summary>
    private static CapturedTextLine Translate(CapturedTextLine line, int dx, int dy)
        => new(line.Text, Offset(line.Bounds, dx, dy),
            line.Words.Select(word => new CapturedTextWord(word.Text, Offset(word.Bounds, dx, dy))).ToArray());

    internal static ImagePixelRect Offset(ImagePixelRect rect, int dx, int dy)
        => new(rect.Left + dx, rect.Top + dy, rect.Right + dx, rect.Bottom + dy);

    /// <summary>
    /// Decodes one batch item greedily, averages the winning probabilities of the kept characters
    /// and rejects the line below MinimumLineConfidence. It then splits the characters into words
    /// at whitespace and maps each word's first and last steps to frame columns.
    /// </summary>
    private CapturedTextLine? Decode(float[] probabilities, int item, int steps, int classes,
        ImagePixelRect box, int resizedWidth, int inputWidth)
    {
        // greedy CTC: each step votes for its most probable class; blanks
        // and repeats of the previous step are dropped.
        var votes = new List<(string Character, int Step)>();
        var confidence = 0.0;
        var last = -1;
        for (var step = 0; step < steps; step++)
        {
            // Offset of this item's step within the flattened [batch, steps, classes] array.
            var row = (item * steps + step) * classes;
            var best = 0; var bestProbability = probabilities[row];
            for (var candidate = 1; candidate < classes; candidate++)
                if (probabilities[row + candidate] > bestProbability)
                {
                    bestProbability = probabilities[row + candidate];
                    best = candidate;
                }
            // Classes beyond the dictionary are ignored. A repeated class is kept only after a
            // blank or another class has intervened, so two identical characters need a gap step.
            if (best != 0 && best != last && best < _characters.Length)
            {
                votes.Add((_characters[best], step));
                confidence += bestProbability;
            }
            last = best;
        }
        // Returning null here also caches the crop as empty in Recognize.
        if (votes.Count == 0 || confidence / votes.Count < MinimumLineConfidence) return null;
        // map recognition steps → input columns → frame pixels
        var stepWidth = (double)inputWidth / steps;
        var toFrame = (double)box.Width / resizedWidth;
        // Clamped to the box, because steps that fall in the padding would otherwise map past its
        // right edge.
        int FrameX(double inputX) => Math.Clamp(box.Left + (int)Math.Round(inputX * toFrame), box.Left, box.Right);
        var words = new List<CapturedTextWord>();
        var rendered = new System.Text.StringBuilder();
        var word = new System.Text.StringBuilder();
        var wordStart = -1; var wordEnd = -1;
        void FlushWord()
        {
            if (word.Length == 0) return;
            var left = FrameX(wordStart * stepWidth);
            // Ensures that every word box is at least one pixel wide even when both ends round to
            // the same column.
            var right = Math.Max(left + 1, FrameX((wordEnd + 1) * stepWidth));
            words.Add(new CapturedTextWord(word.ToString(), new ImagePixelRect(left, box.Top, right, box.Bottom)));
            word.Clear(); wordStart = -1;
        }
        foreach (var (character, step) in votes)
        {
            rendered.Append(character);
            // Whitespace ends the current word but still goes into the rendered line text; the
            // outer spaces are trimmed below.
            if (string.IsNullOrWhiteSpace(character)) { FlushWord(); continue; }
            if (wordStart < 0) wordStart = step;
            wordEnd = step; word.Append(character);
        }
        FlushWord();
        var text = rendered.ToString().Trim();
        return words.Count == 0 || text.Length == 0 ? null : new CapturedTextLine(text, box, words);
    }

    // ---------------- image math ----------------

    private static float Sample(ReadOnlySpan<byte> pixels, int width, int height, double x, double y, int channel)
    {
        // Clamping repeats the edge pixels for samples that fall outside the frame, such as the
        // −0.5 offset at the first row or column.
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        // The coordinates are non-negative after clamping, so the int cast acts as a floor.
        var left = (int)x; var top = (int)y;
        var right = Math.Min(left + 1, width - 1);
        var bottom = Math.Min(top + 1, height - 1);
        // Fractional distances from the top-left neighbour weight the horizontal and then the
        // vertical interpolation.
        var xWeight = (float)(x - left); var yWeight = (float)(y - top);
        var topLeft = pixels[(top * width + left) * 4 + channel];
        var topRight = pixels[(top * width + right) * 4 + channel];
        var bottomLeft = pixels[(bottom * width + left) * 4 + channel];
        var bottomRight = pixels[(bottom * width + right) * 4 + channel];
        var upper = topLeft + (topRight - topLeft) * xWeight;
        var lower = bottomLeft + (bottomRight - bottomLeft) * xWeight;
        return upper * (1 - yWeight) + lower * yWeight;
    }

    /// <summary>
    /// Releases both sessions.
    /// </summary>
    public void Dispose()
    {
        _detector.Dispose();
        _recognizer.Dispose();
    }

    private readonly partial record struct CropKey(int Width, int Height, UInt128 Hash);

}
