using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>Runs the bundled ExifTool engine to read and write photo metadata.</summary>
public sealed class ExifToolClient(string executable)
{
    public string Executable { get; } = executable;
    public bool IsAvailable => File.Exists(Executable);

    public async Task<List<PhotoAsset>> ReadAsync(IEnumerable<string> paths, CancellationToken cancellation = default)
    {
        // Deduplicated, so the count check below can expect one JSON entry per file.
        var requested = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (requested.Length == 0) return [];
        // -n keeps measured values (ISO 100, ExposureTime 0.004) separate from
        // their printed form (1/250).
        var main = await RunAsync(["-json", "-G1", "-a", "-s", "-n", "-struct", .. requested], cancellation);
        using var document = JsonDocument.Parse(main.Output);
        var assets = new List<PhotoAsset>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in item.EnumerateObject())
                if (prop.Name != "SourceFile") values[prop.Name] = prop.Value.Clone();
            assets.Add(new PhotoAsset { Path = Path.GetFullPath(item.GetProperty("SourceFile").GetString()!), Values = values });
        }
        // A single unreadable file fails the whole batch with IOException.
        if (assets.Count != requested.Length)
            throw new IOException("Some selected files could not be read. Check file access and retry.");

        // Nikon stores its lens table in MakerNotes; read it only for files in
        // which the normal lens fields are absent.
        var missingLens = assets.Where(p => string.IsNullOrEmpty(p.First("ExifIFD:LensModel", "Canon:LensModel", "Sony:LensModel", "XMP-aux:Lens"))).ToArray();
        if (missingLens.Length > 0)
        {
            // This run has no -n, so the lens comes back as its printed name.
            var nikon = await RunAsync(["-json", "-G1", "-s", "-Composite:LensID", "-Nikon:Lens", .. missingLens.Select(p => p.Path)], cancellation);
            using var nikonDocument = JsonDocument.Parse(nikon.Output);
            foreach (var item in nikonDocument.RootElement.EnumerateArray())
            {
                var path = Path.GetFullPath(item.GetProperty("SourceFile").GetString()!);
                var asset = missingLens.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
                // Composite:LensID wins over Nikon:Lens. Either one is stored under Display:Lens.
                if (asset is not null && (item.TryGetProperty("Composite:LensID", out var value)
                                          || item.TryGetProperty("Nikon:Lens", out value)))
                    asset.Values["Display:Lens"] = value.Clone();
            }
        }
        return assets;
    }

    public async Task<string> WriteAsync(IReadOnlyList<(string Path, IReadOnlyList<MetadataEdit> Edits)> jobs, string valueDirectory, CancellationToken cancellation = default)
    {
        if (jobs.Count == 0) return "";
        Directory.CreateDirectory(valueDirectory);
        var args = new List<string>();
        var jobIndex = 0;
        foreach (var job in jobs)
        {
            // Options are repeated for each job, because every -execute starts a fresh command.
            args.AddRange(["-overwrite_original", "-P", "-n", "-charset", "iptc=UTF8"]);
            foreach (var edit in job.Edits)
            {
                edit.Validate();
                if (edit.Mode == EditMode.Remove) args.Add($"-{edit.Key}=");
                else if (edit.Mode == EditMode.ShiftTime)
                {
                    var value = decimal.Parse(edit.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // ExifTool does not shift composite times; shift the date/time tag they are built on.
                    var key = edit.Key switch
                    {
                        "Composite:SubSecDateTimeOriginal" => "ExifIFD:DateTimeOriginal",
                        "Composite:SubSecCreateDate" => "ExifIFD:CreateDate",
                        "Composite:SubSecModifyDate" => "IFD0:ModifyDate",
                        _ => edit.Key
                    };
                    // The sign goes into the operator and the magnitude into the seconds field. A
                    // value of −2.5 becomes "-ExifIFD:DateTimeOriginal-=0:0:0 0:0:2.5".
                    args.Add($"-{key}{(value < 0 ? "-=" : "+=")}0:0:0 0:0:{Math.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
                else if (edit.Mode == EditMode.ShiftNumber) args.Add($"-{edit.Key}+={edit.Value}");
                else if (FieldCatalog.Find(edit.Key).IsList)
                {
                    // Replace the full list without forcing users with one value
                    // to read ExifTool's bracketed JSON list syntax.
                    args.Add($"-{edit.Key}=");
                    foreach (var value in edit.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (value.Contains('\n') || value.Contains('\r'))
                            throw new ArgumentException("List entries cannot contain line breaks; separate entries with semicolons.");
                        args.Add($"-{edit.Key}+={value}");
                    }
                }
                else
                {
                    // Arbitrary text never enters shell/argv quoting. ExifTool reads
                    // it from a private UTF-8 file.
                    var valuePath = Path.Combine(valueDirectory, Guid.NewGuid().ToString("N") + ".txt");
                    // No BOM is written, so no marker bytes end up at the start of the tag value.
                    await File.WriteAllTextAsync(valuePath, edit.Value, new UTF8Encoding(false), cancellation);
                    // "<=" makes ExifTool take the tag value from the file's contents.
                    args.Add($"-{edit.Key}<={valuePath}");
                }
            }
            args.Add(Path.GetFullPath(job.Path));
            // The separator goes only between jobs, because the last command runs when the
            // argument list ends.
            if (++jobIndex < jobs.Count) args.Add("-execute");
        }
        var result = await RunAsync(args, cancellation);
        // A zero exit code alone is not trusted. Any "Error:" on stderr also fails the write.
        if (result.ExitCode != 0 || result.Errors.Contains("Error:", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Metadata could not be written to the preview copies. Originals are untouched.\n" + result.Errors.Trim() + "\n" + result.Output.Trim());
        // Warnings are passed to the caller instead of hiding them. Errors have
        // already failed the copy above.
        return result.Errors.Trim();
    }

    public async Task<byte[]?> ExtractPreviewAsync(string path, string tag, CancellationToken cancellation = default)
    {
        // Only these three tag names are accepted, so no other option can reach the argument list.
        if (tag is not ("PreviewImage" or "JpgFromRaw" or "ThumbnailImage")) throw new ArgumentException("Invalid preview field.");
        using var process = Start();
        var stream = new MemoryStream();
        // Reading starts before the arguments are sent, so binary output cannot fill the pipe and
        // stall ExifTool.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(stream, cancellation);
        var errors = process.StandardError.ReadToEndAsync(cancellation);
        await SendAsync(process, ["-b", "-" + tag, Path.GetFullPath(path)], cancellation);
        // Kill(true) ends the whole process tree. It is wrapped in a catch because the process may
        // already have exited.
        await using var registration = cancellation.Register(() => { try { process.Kill(true); } catch { } });
        await Task.WhenAll(copy, process.WaitForExitAsync(cancellation));
        await errors;
        return stream.ToArray();
    }

    private sealed record ToolResult(int ExitCode, string Output, string Errors);

    private async Task<ToolResult> RunAsync(IEnumerable<string> args, CancellationToken cancellation)
    {
        using var process = Start();
        // Cancelling kills the process, which unblocks the pending stream reads and the wait.
        await using var registration = cancellation.Register(() => { try { process.Kill(true); } catch { } });
        // Read both streams while sending argv: a verbose EXIF dump can exceed
        // the pipe buffer, and waiting for exit first can deadlock.
        var output = process.StandardOutput.ReadToEndAsync(cancellation);
        var errors = process.StandardError.ReadToEndAsync(cancellation);
        await SendAsync(process, args, cancellation);
        await process.WaitForExitAsync(cancellation);
        return new ToolResult(process.ExitCode, await output, await errors);
    }

    private Process Start()
    {
        if (!IsAvailable) throw new FileNotFoundException("The bundled ExifTool engine is missing. Keep the Tools folder next to PhotoTimeFixer.exe.", Executable);
        var info = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            // UTF8 prevents mojibake in Windows console code pages.
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // Machine-readable output must not change with the user's location.
        info.Environment["LC_ALL"] = "C";
        // Arguments are read from standard input; file names there are UTF-8.
        foreach (var argument in new[] { "-config", "", "-charset", "filename=UTF8", "-@", "-" })
            info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new IOException("ExifTool could not start.");
    }

    // Arguments file on standard input: no shell, no argv length limit, and filenames
    // with spaces, &, and Unicode pass intact. Line breaks and NUL are rejected, never encoded.
    private static async Task SendAsync(Process process, IEnumerable<string> args, CancellationToken cancellation)
    {
        try
        {
        foreach (var argument in args)
        {
            // A line break would split one argument into two argument-file lines, and NUL cannot
            // be carried.
            if (argument.Contains('\n') || argument.Contains('\r') || argument.Contains('\0')) throw new ArgumentException("An argument contains a forbidden control character.");
            await process.StandardInput.WriteLineAsync(argument.AsMemory(), cancellation);
        }
        await process.StandardInput.FlushAsync(cancellation);
        }
        finally { process.StandardInput.Close(); }
    }
}
