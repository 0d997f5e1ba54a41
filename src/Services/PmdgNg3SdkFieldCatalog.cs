using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;

namespace NorriLix.Desktop.Services;

/// <summary>
/// Offsets of the fields of PMDG_NG3_Data, worked out from the installed PMDG_NG3_SDK.h with C
/// layout rules, so the raw client-data block is read by name and follows the SDK version the
/// user has rather than a layout compiled into the app.
/// </summary>
public sealed class PmdgNg3SdkFieldCatalog
{
    private static readonly Dictionary<string, int> TypeSizes = new()
    {
        ["char"] = 1,
        ["bool"] = 1,
        ["unsigned char"] = 1,
        ["short"] = 2,
        ["unsigned short"] = 2,
        ["int"] = 4,
        ["unsigned int"] = 4,
        ["float"] = 4,
        ["double"] = 8
    };

    private static readonly Regex FieldLine = new(
        @"^\s*(unsigned\s+char|unsigned\s+short|unsigned\s+int|char|bool|short|int|float|double)\s+(\w+)\s*(?:\[\s*(\d+)\s*\])?\s*;\s*$",
        RegexOptions.Multiline);

    private readonly Dictionary<string, PmdgNg3SdkField> _fields = new(StringComparer.Ordinal);

    public PmdgNg3SdkFieldCatalog()
        : this(FindHeader())
    {
    }

    public PmdgNg3SdkFieldCatalog(string? headerPath)
    {
        HeaderPath = headerPath;
        if (headerPath is null)
        {
            return;
        }

        string text = Regex.Replace(File.ReadAllText(headerPath), @"/\*.*?\*/|//[^\n]*", string.Empty, RegexOptions.Singleline);
        Match body = Regex.Match(text, @"struct\s+PMDG_NG3_Data\s*\{(.*?)\}", RegexOptions.Singleline);
        int offset = 0;
        int largestAlignment = 1;
        foreach (Match field in FieldLine.Matches(body.Groups[1].Value))
        {
            // Every type here is a scalar, so its natural alignment is its size.
            int elementSize = TypeSizes[Regex.Replace(field.Groups[1].Value, @"\s+", " ")];
            int count = field.Groups[3].Success ? int.Parse(field.Groups[3].Value) : 1;
            offset = Align(offset, elementSize);
            _fields[field.Groups[2].Value] = new PmdgNg3SdkField(field.Groups[2].Value, offset, elementSize * count);
            offset += elementSize * count;
            largestAlignment = Math.Max(largestAlignment, elementSize);
        }

        TotalSizeInBytes = Align(offset, largestAlignment);
    }

    public string? HeaderPath { get; }

    public int TotalSizeInBytes { get; }

    public bool TryGet(string name, [MaybeNullWhen(false)] out PmdgNg3SdkField field)
    {
        return _fields.TryGetValue(name, out field);
    }

    private static int Align(int offset, int alignment)
    {
        return (offset + alignment - 1) / alignment * alignment;
    }

    /// <summary>
    /// PMDG ships the header with the aircraft package in the Community folder, which sits in a
    /// different place for the Store and Steam editions of MSFS 2020 and 2024.
    /// </summary>
    private static string? FindHeader()
    {
        string? configured = Environment.GetEnvironmentVariable("PMDG_NG3_SDK_HEADER");
        if (File.Exists(configured))
        {
            return configured;
        }

        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] communityFolders =
        [
            Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Packages", "Community"),
            Path.Combine(roaming, "Microsoft Flight Simulator", "Packages", "Community"),
            Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "Packages", "Community"),
            Path.Combine(roaming, "Microsoft Flight Simulator 2024", "Packages", "Community")
        ];
        return communityFolders
            .SelectMany(folder => new[] { "pmdg-aircraft-738", "pmdg-aircraft-737" }
                .Select(package => Path.Combine(folder, package, "Documentation", "SDK", "PMDG_NG3_SDK.h")))
            .FirstOrDefault(File.Exists);
    }
}

public sealed record PmdgNg3SdkField(string Name, int Offset, int Size);
