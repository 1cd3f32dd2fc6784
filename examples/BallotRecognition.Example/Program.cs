/*
 * Runs one of two jobs chosen by the arguments, splitting a batch PDF or recognizing one ballot,
 * and prints the result as JSON; any other arguments print usage and exit with code 2.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using BallotRecognition;

object? result = args switch
{
    ["split", var batch] => await new BallotFileSplitter().SplitAsync(File.ReadAllBytes(batch)),
    ["recognize", var ballot, var flat] => await new BallotVoteRecognizer().RecognizeAsync(File.ReadAllBytes(ballot), flat),
    _ => null
};
if (result is null)
{
    Console.Error.WriteLine("usage: split <batch.pdf> | recognize <ballot.pdf> <flat number>");
    return 2;
}

// Enums are written by name, and allowing every Unicode range keeps Cyrillic text readable instead
// of escaped.
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
{
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
}));
return 0;
