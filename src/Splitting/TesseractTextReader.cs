/*
 * Runs an external Tesseract process over one image. The image is written to a uniquely named
 * temporary PNG, the process reads it and prints the recognized text to standard output, and the
 * file is removed afterwards whether or not OCR succeeded. A 30-second limit linked to the
 * caller's token bounds each run, and on either cancellation or timeout the process tree is
 * killed.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCvSharp;

namespace BallotRecognition.Splitting;

/// <summary>
/// Runs the Tesseract executable over one enlarged page area.
/// </summary>
internal sealed class TesseractTextReader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Resolved once per instance from TESSERACT_EXE, else the bare name is looked up on PATH.
    /// </summary>
    private readonly string _executable = GetExecutable();

    public string Read(
        Mat image,
        string language,
        int pageSegmentationMode,
        string characterWhitelist,
        CancellationToken cancellationToken)
    {
        if (image.Empty()) throw new ArgumentException("Empty OCR image.", nameof(image));

        var imagePath = Path.Combine(Path.GetTempPath(), $"ballot-split-ocr-{Guid.NewGuid():N}.png");
        try
        {
            if (!Cv2.ImWrite(imagePath, image))
                throw new IOException("Не удалось сохранить временное OCR-изображение: " + imagePath);

            var startInfo = new ProcessStartInfo(_executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The output name "stdout" makes Tesseract write its text to standard output;
            // ArgumentList passes each value as a separate argument without manual quoting.
            foreach (var argument in new[]
            {
                imagePath,
                "stdout",
                "--psm",
                pageSegmentationMode.ToString(CultureInfo.InvariantCulture),
                "-l",
                language
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            if (!string.IsNullOrWhiteSpace(characterWhitelist))
            {
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add("tessedit_char_whitelist=" + characterWhitelist);
            }

            using var process = Start(startInfo);
            // Both streams are drained asynchronously before waiting, so a full pipe cannot stall
            // the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(Timeout);
            try
            {
                process.WaitForExitAsync(linked.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token is still uncancelled here, so the linked source fired on the
                // timeout, which is reported as TimeoutException.
                Stop(process);
                throw new TimeoutException($"Tesseract не завершил OCR за {Timeout.TotalSeconds:0} секунд.");
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation kills the process and rethrows the original exception.
                Stop(process);
                throw;
            }

            var stdout = output.GetAwaiter().GetResult();
            var stderr = error.GetAwaiter().GetResult();
            // A nonzero exit fails with stderr included in the message.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Tesseract завершился с кодом {process.ExitCode}: {stderr}");

            return stdout;
        }
        finally
        {
            if (File.Exists(imagePath)) File.Delete(imagePath);
        }
    }

    /// <summary>
    /// Process.Start returning null or failing to find the executable both become
    /// InvalidOperationException pointing at TESSERACT_EXE or PATH.
    /// </summary>
    private static Process Start(ProcessStartInfo startInfo)
    {
        try
        {
            return Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить Tesseract.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new InvalidOperationException(
                "Не удалось запустить Tesseract '" + startInfo.FileName + "'. Проверьте TESSERACT_EXE или PATH.",
                exception);
        }
    }

    /// <summary>
    /// Kills on a best-effort basis: errors from a process that has already exited or cannot be
    /// reached are swallowed, and the wait is capped at five seconds.
    /// </summary>
    private static void Stop(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        try
        {
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static string GetExecutable()
    {
        var configured = Environment.GetEnvironmentVariable("TESSERACT_EXE");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return "tesseract";
    }
}
