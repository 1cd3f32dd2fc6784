/*
 * Finds printed question numbers in the left margin of a scanned ballot page by running the
 * external Tesseract OCR program on cropped regions and keeping only digit words that pass
 * position, size, confidence and context checks. ReadDetailed scans whole-height margin bands in
 * several widths and merges overlapping hits into one marker per position. ReadMissingNumbers then
 * takes a row binding computed from those markers and re-reads only the gaps above rows that still
 * lack a number. Both entry points end in ReadTsv, which writes a temporary PNG, runs Tesseract
 * with a digit whitelist and TSV output, and hands the text to ParseTsv. ParseTsv maps crop
 * coordinates back onto the full page.
 */
using OpenCvSharp;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using BallotRecognition.Models;

namespace BallotRecognition;

/// <summary>
/// Holds no per-page state beyond the options and executable path, so one instance can be reused
/// for many pages.
/// </summary>
internal sealed class QuestionNumberReader
{
    /// <summary>
    /// Limit for each single Tesseract run, not for a whole page; a page makes several runs, each
    /// with its own 30 seconds.
    /// </summary>
    private static readonly TimeSpan TesseractTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Supplies the page-relative limits (MinY, MaxY, NumberCenterMinX, NumberCenterMaxX) and
    /// MinConfidence used to filter OCR words.
    /// </summary>
    private readonly QuestionNumberOcrOptions _options;
    private const string OcrLanguage = "eng";
    /// <summary>
    /// Resolved once in the constructor, so a later change to TESSERACT_EXE does not affect an
    /// existing instance.
    /// </summary>
    private readonly string tesseractExecutable;

    public QuestionNumberReader(QuestionNumberOcrOptions options)
    {
        _options = options;
        tesseractExecutable = GetTesseractExecutable();
    }

    // Tesseract читает номера обычной горизонтальной строкой и возвращает в TSV
    // координаты каждого распознанного слова.
    public List<QuestionNumberMarker> ReadDetailed(Mat image, CancellationToken cancellationToken = default)
    {
        // A precondition for all later arithmetic on Width and Height, which would otherwise
        // produce empty crops.
        if (image.Empty())
            throw new ArgumentException("Empty page image.", nameof(image));
        var result = new List<QuestionNumberMarker>();
        var candidates = new List<Candidate>();
        // Known number columns.
        // Обрабатываем только вертикальную полосу, где стоят номера.
        // Несколько проходов с разной шириной полосы; строки без номера позже
        // дочитываются в ReadMissingNumbers.
        foreach (var (minX, maxX) in new[] {(0.035, 0.115), (0.030, 0.140), (0.035, 0.160)})
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Example with a 2480 px wide page and the first band: left = round(86.8) = 87, right
            // = round(285.2) = 285, giving a 198 px wide strip over the full page height.
            var left = Math.Clamp((int)Math.Round(image.Width * minX), 0, image.Width - 1);
            // The lower clamp bound left + 1 keeps the band at least one pixel wide, and left is
            // at most Width - 1, so Math.Clamp never gets min greater than max.
            var right = Math.Clamp((int)Math.Round(image.Width * maxX), left + 1, image.Width);
            using var band = new Mat(image, new Rect(left, 0, right - left, image.Height));
            // The pass label only travels into the Candidate record; it does not change how the
            // band is read.
            var pass = $"PSM6_X_{minX:0.000}_{maxX:0.000}";
            // PSM 6 reads the band as a block of text, and checkPrintedTextToRight is true here
            // because a wide band can contain digits that belong to the question text rather than
            // to the number column.
            candidates.AddRange(ReadTsv(band, image, left, 0, pass, 6, true, 0.016, cancellationToken));
        }
        // Candidates from all three passes are merged in top-to-bottom order, so the first hit at
        // a position becomes the marker and later passes only confirm or contradict it.
        foreach (var candidate in candidates.OrderBy(c => c.Box.Y))
        {
            // Positional match tolerance: for a 3508 px tall page, round(28.06) = 28 px; on small
            // images the floor of 4 px applies.
            var tolerance = Math.Max(4, (int)Math.Round(image.Height * 0.008));
            var existing = result.FirstOrDefault(m =>
                Math.Abs(m.Box.Y - candidate.Box.Y) <= tolerance &&
                Math.Abs(m.Box.X - candidate.Box.X) <= tolerance);
            if (existing is null)
                result.Add(new QuestionNumberMarker
                {
                    Number = candidate.Number,
                    Box = candidate.Box,
                    Confidence = candidate.Confidence,
                    RawText = candidate.Text
                });
            else if (existing.Number != candidate.Number)
            {
                // Two passes reading different digits at the same spot make the number unreliable,
                // so it is cleared and both raw readings are kept for diagnosis; any further
                // candidate there also differs from the null number and appends its text too.
                existing.Status = QuestionNumberMarkerStatus.Conflict;
                existing.Number = null;
                existing.RawText += " | " + candidate.Text;
            }
            else if (candidate.Confidence > existing.Confidence)
                existing.Confidence = candidate.Confidence;
        }
        // The final sort by Y on the marker boxes gives callers top-to-bottom order.
        result.Sort((a, b) => a.Box.Y.CompareTo(b.Box.Y));
        return result;
    }

    // Для строк без номера читается вертикальный интервал между центром предыдущей
    // строки и центром текущей, только в столбце номеров.
    public List<QuestionNumberMarker> ReadMissingNumbers(Mat image, PageNumberBindingResult binding, CancellationToken cancellationToken = default)
    {
        if (image.Empty())
            throw new ArgumentException("Empty page image.", nameof(image));
        var result = new List<QuestionNumberMarker>();
        // Rows are walked by their vertical centre so that top always holds the centre of the row
        // just above.
        var rows = binding.Rows.OrderBy(row => row.Row.CenterY).ToList();
        // The first interval starts at the configured top margin instead of at the page top.
        var top = _options.MinY * image.Height;
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows whose centre lies below MaxY are capped at that limit, so nothing under the
            // allowed area is read.
            var bottom = Math.Min(row.Row.CenterY, _options.MaxY * image.Height);
            // Уже найденные маркеры не читаем повторно.
            if (row.Status == NumberBindingStatus.NumberNotFound)
            {
                // Number column x range: 3.5% to 11.5%.
                var numberLeft = Math.Clamp((int)Math.Round(image.Width * 0.035), 0, image.Width - 1);
                // Same column as the narrowest ReadDetailed pass, 3.5% to 11.5% of the page width.
                var numberRight = Math.Clamp((int)Math.Round(image.Width * 0.115), numberLeft + 1, image.Width);
                var intervalTop = Math.Clamp((int)Math.Floor(top), 0, image.Height - 1);
                // If the cap pushed bottom above top, the clamp still yields a one-pixel-high
                // interval rather than a negative height.
                var intervalBottom = Math.Clamp((int)Math.Ceiling(bottom), intervalTop + 1, image.Height);
                using var interval = new Mat(image,
                    new Rect(numberLeft, intervalTop,
                        numberRight - numberLeft, intervalBottom - intervalTop));
                var candidates = ReadTsv(interval, image, numberLeft, intervalTop,
                    "PSM10_MISSING_ROW", 10, false, 0.016, cancellationToken);
                if (candidates.Count == 0)
                    candidates = ReadIsolatedGlyphs(interval, image, numberLeft, intervalTop, cancellationToken);
                // A marker is taken only when exactly one candidate remains; zero or several
                // readings in the gap leave the row without a number.
                if (candidates.Count == 1)
                {
                    var candidate = candidates[0];
                    result.Add(new QuestionNumberMarker
                    {
                        Number = candidate.Number,
                        Box = candidate.Box,
                        Confidence = candidate.Confidence,
                        RawText = candidate.Text
                    });
                }
            }
            // Advanced for every row, found or not, so each interval spans exactly from the
            // previous row's centre to the current one.
            top = row.Row.CenterY;
        }
        return result;
    }

    // Tesseract не знает номеров вопросов. Ниже находятся только контуры, похожие
    // на самостоятельные глифы, и только после этого выполняется PSM10 (при неудаче PSM13)
    // по каждому такому глифу.
    private List<Candidate> ReadIsolatedGlyphs(
        Mat intervalCrop,
        Mat fullPage,
        int offsetX,
        int offsetY,
        CancellationToken cancellationToken)
    {
        using var gray = new Mat();
        if (intervalCrop.Channels() == 1)
            intervalCrop.CopyTo(gray);
        else
            Cv2.CvtColor(intervalCrop, gray, ColorConversionCodes.BGR2GRAY);
        using var binary = new Mat();
        // Otsu chooses the threshold from the crop itself, and the inverted output makes ink white
        // so FindContours traces glyphs rather than the paper.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // Size limits are relative to the full page: for a 3508 px tall page, heights of about 16
        // to 63 px pass, and for a 2480 px wide page, widths up to 49 px.
        var boxes = contours
            .Select(Cv2.BoundingRect)
            .Where(box =>
                box.Height >= fullPage.Height * 0.0045 &&
                box.Height <= fullPage.Height * 0.018 &&
                box.Width >= 2 &&
                box.Width <= fullPage.Width * 0.020 &&
                box.Right < intervalCrop.Width - 1)
            .Where(box =>
            {
                // offsetX converts the contour's crop-relative centre to page coordinates before
                // comparing with the configured column limits.
                var centerX = offsetX + box.X + box.Width / 2.0;
                return centerX >= _options.NumberCenterMinX * fullPage.Width &&
                    centerX <= _options.NumberCenterMaxX * fullPage.Width;
            })
            .OrderBy(box => box.X)
            .ToList();
        // Contours sorted by X are joined into multi-digit groups, so a number such as 12 is read
        // as one glyph group rather than two single digits.
        var groups = new List<Rect>();
        foreach (var box in boxes)
        {
            // A box joins a group when the vertical centres differ by at most 35% of the taller
            // box and the horizontal gap is at most 1.2% of the page width (about 30 px at 2480
            // px); overlapping boxes give a negative gap and also join.
            var existing = groups.FindIndex(group =>
                Math.Abs((group.Y + group.Height / 2.0) - (box.Y + box.Height / 2.0)) <=
                    Math.Max(group.Height, box.Height) * 0.35 &&
                box.X - group.Right <= fullPage.Width * 0.012);
            if (existing < 0)
                groups.Add(box);
            else
                groups[existing] = Union(groups[existing], box);
        }
        var result = new List<Candidate>();
        foreach (var box in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Padding of at least 8 px on each side gives Tesseract a white margin around the
            // glyph, then the crop is clipped to the interval.
            var padX = Math.Max(8, (int)Math.Round(box.Width * 0.35));
            var padY = Math.Max(8, (int)Math.Round(box.Height * 0.25));
            var left = Math.Max(0, box.X - padX);
            var top = Math.Max(0, box.Y - padY);
            var right = Math.Min(intervalCrop.Width, box.Right + padX);
            var bottom = Math.Min(intervalCrop.Height, box.Bottom + padY);
            var crop = new Rect(left, top, right - left, bottom - top);
            using var part = new Mat(intervalCrop, crop);
            // Offsets are added so ParseTsv reports boxes in full-page coordinates; the height
            // limit is relaxed to 2% of the page for these tight crops.
            var candidates = ReadTsv(part, fullPage, offsetX + left, offsetY + top,
                "PSM10_ISOLATED_GLYPH", 10, false, 0.020, cancellationToken);
            // PSM 13 treats the crop as a raw text line, used only when the single-character mode
            // yields nothing.
            if (candidates.Count == 0)
                candidates = ReadTsv(part, fullPage, offsetX + left, offsetY + top,
                    "PSM13_ISOLATED_GLYPH", 13, false, 0.020, cancellationToken);
            result.AddRange(candidates);
        }
        return result;
    }

    /// <summary>
    /// Returns the smallest rectangle covering both inputs, used to grow a glyph group as boxes
    /// join it.
    /// </summary>
    private static Rect Union(Rect first, Rect second)
    {
        var left = Math.Min(first.Left, second.Left);
        var top = Math.Min(first.Top, second.Top);
        var right = Math.Max(first.Right, second.Right);
        var bottom = Math.Max(first.Bottom, second.Bottom);
        return new Rect(left, top, right - left, bottom - top);
    }

    // Сохранить фрагмент во временный PNG и прочитать TSV-результат Tesseract.
    // tsv позволяет оценить достоверность каждого распознанного слова.
    // Файл удаляем сразу после чтения результата.
    private List<Candidate> ReadTsv(Mat crop, Mat fullPage, int offsetX, int offsetY, string pass, int pageSegmentationMode, bool checkPrintedTextToRight, double maxGlyphHeightRatio, CancellationToken cancellationToken)
    {
        // A GUID in the file name keeps concurrent calls from overwriting each other's images.
        var temp = Path.Combine(Path.GetTempPath(), "ballot-qnumber-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            Cv2.ImWrite(temp, crop);
            var processStartInfo = new ProcessStartInfo(tesseractExecutable)
            {
                // stdout contains Tesseract TSV.
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            processStartInfo.ArgumentList.Add(temp);
            processStartInfo.ArgumentList.Add("stdout");
            processStartInfo.ArgumentList.Add("--psm");
            // Invariant culture keeps the mode number free of culture-specific formatting.
            processStartInfo.ArgumentList.Add(pageSegmentationMode.ToString(System.Globalization.CultureInfo.InvariantCulture));
            processStartInfo.ArgumentList.Add("-l");
            processStartInfo.ArgumentList.Add(OcrLanguage);
            // Only digits are recognised.
            processStartInfo.ArgumentList.Add("-c");
            // Restricts Tesseract's output alphabet to digits, so letters in the crop are read as
            // digits or dropped.
            processStartInfo.ArgumentList.Add("tessedit_char_whitelist=0123456789");
            // The trailing tsv config selects tab-separated output with one row per recognised
            // element and its bounding box and confidence.
            processStartInfo.ArgumentList.Add("tsv");
            using (var process = StartTesseract(processStartInfo))
            {
                // Avoid readout race conditions: both pipes are drained in parallel.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                // Both pipes are read before waiting, otherwise Tesseract could block on a full
                // stderr or stdout buffer and never exit.
                var stderrTask = process.StandardError.ReadToEndAsync();
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked source fires on either caller cancellation or the timeout, and
                    // the exception filters below tell the two apart.
                    timeoutCts.CancelAfter(TesseractTimeout);
                    try
                    {
                        process.WaitForExitAsync(timeoutCts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Reached only when the caller's token is not cancelled, so the
                        // cancellation came from the timeout.
                        StopProcess(process);
                        throw new TimeoutException(
                            $"Чтение номеров через Tesseract заняло более {TesseractTimeout.TotalSeconds:0.###} секунд.");
                    }
                    catch (OperationCanceledException)
                    {
                        // Requests cancellation from the caller and cleans up the sub-process.
                        StopProcess(process);
                        // Rethrowing keeps the caller's OperationCanceledException after the
                        // process is stopped.
                        throw;
                    }
                }
                // The reads complete once the process has exited and closed its pipes.
                var stdout = stdoutTask.GetAwaiter().GetResult();
                var stderr = stderrTask.GetAwaiter().GetResult();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"Tesseract завершился с кодом {process.ExitCode}: {stderr}");
                return ParseTsv(stdout, fullPage, offsetX, offsetY, pass, checkPrintedTextToRight, maxGlyphHeightRatio);
            }
        }
        finally
        {
            // Runs on success, exception, timeout and cancellation alike, including when ImWrite
            // failed before creating the file.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static Process StartTesseract(ProcessStartInfo info)
    {
        try
        {
            // Process.Start can return null, which is turned into the same exception type used for
            // launch failures.
            return Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить Tesseract.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new InvalidOperationException(
                $"Не удалось запустить Tesseract '{info.FileName}'. Проверьте переменную TESSERACT_EXE или PATH.",
                exception);
        }
    }

    // On timeout or caller cancellation the process tree is killed instead of
    // leaving Tesseract running.
    private static void StopProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process exited after the timeout/cancellation was observed.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No process is associated with this handle; cleanup already completed.
        }
        try
        {
            // Bounded wait so a process that ignores the kill cannot hang the caller for longer
            // than 5 seconds.
            process.WaitForExit(milliseconds: 5_000);
        }
        catch (InvalidOperationException)
        {
            // No process is associated with this handle; cleanup is already complete.
        }
    }

    private List<Candidate> ParseTsv(string tsv, Mat page, int offsetX, int offsetY, string pass, bool checkPrintedTextToRight, double maxGlyphHeightRatio)
    {
        var result = new List<Candidate>();
        // The first line is the TSV header, and splitting on newline with a trimmed carriage
        // return handles both line-ending styles.
        foreach (var line in tsv.Split('\n').Skip(1))
        {
            var parts = line.TrimEnd('\r').Split('\t');
            // Tesseract TSV rows have 12 columns: level, page, block, paragraph, line, word, left,
            // top, width, height, conf and text; shorter lines such as the trailing empty one are
            // skipped.
            if (parts.Length < 12)
                continue;
            var text = parts[11].Trim();
            // Non-word rows carry empty text and fail the digit pattern, and rows with unparsable
            // numbers or an empty box are dropped as well.
            if (!Regex.IsMatch(text, "^[0-9]{1,4}$", RegexOptions.CultureInvariant) ||
                !double.TryParse(parts[10],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var confidence) ||
                !int.TryParse(parts[6], out var rawX) ||
                !int.TryParse(parts[7], out var rawY) ||
                !int.TryParse(parts[8], out var rawWidth) ||
                !int.TryParse(parts[9], out var rawHeight) ||
                rawWidth <= 0 ||
                rawHeight <= 0)
                continue;
            // Tesseract reports boxes relative to the crop; adding the offsets places them on the
            // full page.
            var x = rawX + offsetX;
            var y = rawY + offsetY;
            var box = new Rect(x, y, rawWidth, rawHeight);
            var centerX = x + rawWidth / 2.0;
            var centerY = y + rawHeight / 2.0;
            // Checks run in a fixed order and the first failure names the state: format (no
            // leading zero), confidence, glyph height, column X, page Y, then printed text to the
            // right. For a 3508 px page with ratio 0.016, heights from about 15.8 to 56.1 px pass.
            var state = Regex.IsMatch(text, "^[1-9][0-9]{0,3}$", RegexOptions.CultureInvariant) &&
                        int.TryParse(text, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out _)
                ? confidence < _options.MinConfidence
                    ? "FILTERED_LOW_CONFIDENCE"
                    : rawHeight < page.Height * 0.0045 || rawHeight > page.Height * maxGlyphHeightRatio
                        ? "FILTERED_GLYPH_SIZE"
                        // Horizontal section of the left number column only.
                        : centerX < _options.NumberCenterMinX * page.Width || centerX > _options.NumberCenterMaxX * page.Width
                            ? "FILTERED_BY_X"
                            : centerY < _options.MinY * page.Height || centerY > _options.MaxY * page.Height
                                ? "FILTERED_BY_Y"
                                : checkPrintedTextToRight && HasPrintedTextToRight(page, box)
                                    ? "FILTERED_NEAR_TEXT"
                                    : "ACCEPTED"
                : "FILTERED_NUMBER_FORMAT";
            // Only accepted words become candidates, so the filtered states never reach callers.
            if (state == "ACCEPTED" && int.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                result.Add(new Candidate(number, box, confidence, text, state));
        }
        return result;
    }

    // Digits directly followed by printed text on the right are not question numbers.
    private static bool HasPrintedTextToRight(Mat image, Rect box)
    {
        var x1 = box.Right;
        // Strip width is max(8, 2.5% of the page width), clipped to the image: 62 px at 2480 px
        // wide.
        var x2 = Math.Min(image.Width, x1 + Math.Max(8, (int)Math.Round(image.Width * 0.025)));
        // Returns false when the box sits at the right edge or outside the image vertically, so
        // those digits are not rejected.
        if (x1 >= x2 || box.Y < 0 || box.Bottom > image.Height)
            return false;
        using var strip = new Mat(image, new Rect(x1, box.Y, x2 - x1, box.Height));
        using var gray = new Mat();
        if (strip.Channels() == 1)
            strip.CopyTo(gray);
        else
            Cv2.CvtColor(strip, gray, ColorConversionCodes.BGR2GRAY);
        using var dark = new Mat();
        // A fixed threshold of 180 counts mid-grey and darker pixels as ink, independent of Otsu.
        Cv2.Threshold(gray, dark, 180, 255, ThresholdTypes.BinaryInv);
        // Text is assumed when more than 6% of the strip is dark: for a 62 by 40 px strip that
        // means more than 148.8, so at least 149 pixels.
        return Cv2.CountNonZero(dark) > strip.Rows * strip.Cols * 0.06;
    }

    // Явный исполняемый файл из переменной окружения TESSERACT_EXE,
    // иначе обычное имя tesseract ищется в PATH.
    private static string GetTesseractExecutable()
    {
        var configured = Environment.GetEnvironmentVariable("TESSERACT_EXE");
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        // A bare name is resolved through PATH when the process starts.
        return "tesseract";
    }

    /// <summary>
    /// State is always ACCEPTED for stored candidates, since ParseTsv keeps nothing else.
    /// </summary>
    private sealed record Candidate(int Number, Rect Box, double Confidence, string Text, string State);
}
