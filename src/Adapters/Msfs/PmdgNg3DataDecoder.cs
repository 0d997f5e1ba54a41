/*
 * Turns one raw PMDG NG3 data block into a PmdgNg3OverlayData by looking up each named field's
 * byte offset in the SDK field catalog and reading from the array at that offset. Each reader
 * yields zero or false when its field is missing from the catalog or lies past the bytes received,
 * so a short block still decodes with defaults for the fields it lacks.
 */
using System.Buffers.Binary;
using NorriLix.Desktop.Services;

namespace NorriLix.Desktop.Adapters.Msfs;

public sealed class PmdgNg3DataDecoder
{
    private readonly PmdgNg3SdkFieldCatalog _fieldCatalog;

    public PmdgNg3DataDecoder(PmdgNg3SdkFieldCatalog fieldCatalog)
    {
        _fieldCatalog = fieldCatalog;
    }

    /// <summary>
    /// True when the catalog has a header path; Decode does not check it.
    /// </summary>
    public bool IsAvailable => _fieldCatalog.HeaderPath is not null;

    /// <summary>
    /// Arguments are positional and must follow the overlay constructor's order; both start
    /// selector values come from consecutive bytes of one array field.
    /// </summary>
    public PmdgNg3OverlayData Decode(byte[] rawData)
    {
        return new PmdgNg3OverlayData(
            ReadUInt16(rawData, "AircraftModel"),
            ReadByte(rawData, "COMM_NoSmokingSelector"),
            ReadByte(rawData, "COMM_FastenBeltsSelector"),
            ReadByteArray(rawData, "ENG_StartSelector", 0),
            ReadByteArray(rawData, "ENG_StartSelector", 1),
            ReadBool(rawData, "LTS_AntiCollisionSw"),
            ReadByte(rawData, "LTS_PositionSw"),
            ReadBool(rawData, "DOOR_annunFWD_ENTRY"),
            ReadBool(rawData, "DOOR_annunFWD_SERVICE"),
            ReadBool(rawData, "DOOR_annunAIRSTAIR"),
            ReadBool(rawData, "DOOR_annunLEFT_FWD_OVERWING"),
            ReadBool(rawData, "DOOR_annunRIGHT_FWD_OVERWING"),
            ReadBool(rawData, "DOOR_annunFWD_CARGO"),
            ReadBool(rawData, "DOOR_annunEQUIP"),
            ReadBool(rawData, "DOOR_annunLEFT_AFT_OVERWING"),
            ReadBool(rawData, "DOOR_annunRIGHT_AFT_OVERWING"),
            ReadBool(rawData, "DOOR_annunAFT_CARGO"),
            ReadBool(rawData, "DOOR_annunAFT_ENTRY"),
            ReadBool(rawData, "DOOR_annunAFT_SERVICE"),
            ReadAnyBool(rawData, "MCP_LNAV_Active", "MCP_LNAV_Armed"),
            ReadAnyBool(rawData, "MCP_VNAV_Active", "MCP_VNAV_Armed"));
    }

    private bool ReadBool(byte[] rawData, string fieldName)
    {
        return ReadByte(rawData, fieldName) != 0;
    }

    private byte ReadByte(byte[] rawData, string fieldName)
    {
        // A field whose offset is at or past the end of the array reads as 0.
        if (!_fieldCatalog.TryGet(fieldName, out var field) || rawData.Length <= field.Offset)
        {
            return 0;
        }

        return rawData[field.Offset];
    }

    private byte ReadByteArray(byte[] rawData, string fieldName, int index)
    {
        if (!_fieldCatalog.TryGet(fieldName, out var field))
        {
            return 0;
        }

        // Assumes one-byte elements: index 1 of a field at offset 200 reads byte 201.
        var resolvedOffset = field.Offset + index;
        if (rawData.Length <= resolvedOffset)
        {
            return 0;
        }

        return rawData[resolvedOffset];
    }

    private bool ReadAnyBool(byte[] rawData, params string[] fieldNames)
    {
        // True if any listed field is in the catalog and non-zero, so armed but not active still
        // yields true; names missing from the catalog count as false.
        return fieldNames.Any(fieldName => _fieldCatalog.TryGet(fieldName, out _) && ReadBool(rawData, fieldName));
    }

    private ushort ReadUInt16(byte[] rawData, string fieldName)
    {
        // Both bytes must be in range: a field at offset 10 needs at least 12 bytes, read
        // little-endian.
        if (!_fieldCatalog.TryGet(fieldName, out var field) || rawData.Length < field.Offset + 2)
        {
            return 0;
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(rawData.AsSpan(field.Offset, 2));
    }
}
