// Stand-in for the vendor's command-line analysis tool LorvitorCmd.exe (part of the Windows-only
// Noxturnal install, which cannot be had on this Linux machine). Written from what the program's
// callers pass and read (NoxturnalCmdLogic, ProcessRecordsLogic, SettingsService, XMLParameters).
//
//   LorvitorCmd.exe help
//       First line "LorvitorCmd version <v>" (SettingsService shows the first stdout line), then usage.
//   LorvitorCmd.exe /lorvitor /recording <folder> /statistics /culture <culture> /output <dir>
//       Prints "Task: Open Recording" (the program starts its next record once it sees that line).
//       No recording in <folder> (missing folder or no night files): prints "Fail" next, exit 1
//       (ErrorMessage2StatusCode: "Task: Open Recording|Fail" -> 600).
//       Otherwise writes <dir>/ReportParameters_<n>.xml, one per night, and prints "Done", exit 0.
//       Bad arguments or a malformed recording: a line "Error: Code=<n>, Comment=<text>," (any line
//       containing "Error" makes the program fail the record), exit 2.
//   Nothing goes to stderr (the program reads a stderr line as a failed run).
//
// Recording format (this stand-in's own; the real recordings are binary):
//   A recording is a folder holding one text file per night, night1.txt, night2.txt, ... (UTF-8).
//   Nights are reported in the order of their numbers as ReportParameters_1.xml, _2, ...
//   Each line is   label;value;unit   (label up to the first ';', unit after the last ';', the value
//   in between, so a value may itself contain ';'). Value and unit may be empty. Blank lines and
//   lines starting with '#' are ignored. Values are passed through as written, i.e. already in the
//   form the requested /culture writes them (de-de: "23,4", "14.03.1968"); /culture is accepted
//   but not used to reformat anything.
//   Each parameter's id is derived from its label (lower-case letters/digits joined by '-',
//   e.g. "Total Sleep Time (m)" -> "total-sleep-time-m"); a repeat within one night gets "-2", "-3".
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

if (args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase) || args[0] == "/?")
{
    Console.WriteLine($"LorvitorCmd version {version}");
    Console.WriteLine("Usage:");
    Console.WriteLine("  LorvitorCmd.exe help");
    Console.WriteLine("  LorvitorCmd.exe /lorvitor /recording <folder> /statistics /culture <culture> /output <folder>");
    Console.WriteLine("    Writes ReportParameters_<n>.xml into the output folder, one per night of the recording.");
    return 0;
}

string? recording = null, output = null, culture = null;
for (int i = 0; i < args.Length; i++)
{
    string arg = args[i].ToLowerInvariant();
    if (arg is "/lorvitor" or "/statistics")
    {
        continue; // accepted; this stand-in always writes the parameter report
    }
    if (arg is "/recording" or "/output" or "/culture")
    {
        if (i + 1 >= args.Length)
        {
            return Error(1, $"Missing value for {args[i]}");
        }
        string value = args[++i];
        if (arg == "/recording") recording = value;
        else if (arg == "/output") output = value;
        else culture = value;
        continue;
    }
    return Error(1, $"Unknown argument {args[i]}");
}
if (recording == null || output == null)
{
    return Error(1, "Both /recording and /output are required");
}

Console.WriteLine("Task: Open Recording");

var nightFiles = new List<(int Number, string Path)>();
if (Directory.Exists(recording))
{
    foreach (string file in Directory.EnumerateFiles(recording))
    {
        Match m = Regex.Match(Path.GetFileName(file), @"^night(\d+)\.txt$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            nightFiles.Add((int.Parse(m.Groups[1].Value), file));
        }
    }
}
if (nightFiles.Count == 0)
{
    Console.WriteLine("Fail");
    return 1;
}
nightFiles.Sort((a, b) => a.Number.CompareTo(b.Number));

// Read and check every night before writing anything.
var nights = new List<List<(string Id, string Label, string Value, string Unit)>>();
foreach (var (_, file) in nightFiles)
{
    var parameters = new List<(string, string, string, string)>();
    var usedIds = new Dictionary<string, int>();
    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
    for (int n = 0; n < lines.Length; n++)
    {
        string line = lines[n].Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            continue;
        }
        int first = line.IndexOf(';'), last = line.LastIndexOf(';');
        if (first < 0 || first == last || line[..first].Trim().Length == 0)
        {
            return Error(3, $"{Path.GetFileName(file)} line {n + 1}: expected label;value;unit");
        }
        string label = line[..first].Trim();
        string value = line[(first + 1)..last].Trim();
        string unit = line[(last + 1)..].Trim();

        string id = Regex.Replace(label.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (id.Length == 0) id = "parameter";
        usedIds[id] = usedIds.GetValueOrDefault(id) + 1;
        if (usedIds[id] > 1) id += "-" + usedIds[id];

        parameters.Add((id, label, value, unit));
    }
    nights.Add(parameters);
}

try
{
    Directory.CreateDirectory(output);
    var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
    for (int k = 0; k < nights.Count; k++)
    {
        Console.WriteLine($"Task: Compute Statistics (night {k + 1} of {nights.Count})");
        // Shape read by the program's XMLParameters: <parameters><parameter><id/><label/><value/><unit/></parameter>...
        using XmlWriter xml = XmlWriter.Create(Path.Combine(output, $"ReportParameters_{k + 1}.xml"), settings);
        xml.WriteStartElement("parameters");
        foreach (var (id, label, value, unit) in nights[k])
        {
            xml.WriteStartElement("parameter");
            xml.WriteElementString("id", id);
            xml.WriteElementString("label", label);
            xml.WriteElementString("value", value);
            xml.WriteElementString("unit", unit);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    return Error(4, ex.Message);
}

Console.WriteLine("Done");
return 0;

static int Error(int code, string comment)
{
    Console.WriteLine($"Error: Code={code}, Comment={comment},");
    return 2;
}
