/*
 * Handles the client side of ANCS over Bluetooth LE. It holds the fixed service and characteristic
 * UUIDs, parses 8-byte Notification Source events, builds Get Notification Attributes requests for
 * the Control Point, and reassembles the Data Source reply. Request and AncsResponse must be given
 * the same attribute list, because the reader expects exactly those attributes in that order, each
 * capped by the same Limit that Request wrote as its maximum length. Bank maps an app identifier
 * to a bank id, and CompleteMessage checks a message against its declared size.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;

namespace DaltaVo.Services;

/// <summary>A read-only Notification Source categorized event.</summary>
internal readonly record struct AncsNotice(byte Event, byte Flags, uint Uid)
{
    /// <summary>
    /// Tests bit 0x04 of the flags byte.
    /// </summary>
    public bool PreExisting => (Flags & 0x04) != 0;

    /// <summary>
    /// Requires exactly 8 bytes and an event id of 0 to 2. The UID is read little-endian from bytes
    /// 4 to 7, and bytes 2 and 3 are not kept.
    /// </summary>
    public static AncsNotice Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length != 8 || data[0] > 2)
        {
            throw new InvalidDataException("Invalid ANCS notice.");
        }
        return new AncsNotice(data[0], data[1], BinaryPrimitives.ReadUInt32LittleEndian(data[4..]));
    }
}

/// <summary>ANCS UUIDs, CRC-checked Data Source reader, and Get Notification Attributes codec.</summary>
internal static class AncsProtocol
{
    public static readonly Guid Service = new("7905f431-b5ce-4e99-a40f-4b1e122d00d0");
    public static readonly Guid NotificationSource = new("9fbf120d-6301-42d9-8c58-25e699a21dbd");
    public static readonly Guid ControlPoint = new("69d1d8f3-45e1-49a8-9821-9bbdfdaad9d9");
    public static readonly Guid DataSource = new("22eac6e9-24d6-4bb5-be44-b36ace7c7bfb");
    /// <summary>
    /// Writes no BOM and throws on invalid byte sequences, so a malformed attribute value makes
    /// AncsResponse.Append throw instead of yielding replacement characters.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Returns null for any app identifier not listed, so unknown apps map to no bank.
    /// </summary>
    public static string? Bank(string appId) => appId switch
    {
        "kz.kaspi.mobile" => "kaspi", "kz.kaspi.business" => "kaspi_pay",
        "kz.homebank.mobile" => "halyk", "ffinbank.MyFreedom" => "freedom", _ => null,
    };

    /// <summary>
    /// Gives the maximum length for each attribute id and also acts as the id check, throwing for
    /// anything above 5.
    /// </summary>
    public static int Limit(byte attribute) => attribute switch
    {
        0 => 256, 1 or 2 => 512, 3 => 16 * 1024, 4 => 10, 5 => 32,
        _ => throw new ArgumentOutOfRangeException(nameof(attribute)),
    };

    /// <summary>
    /// Writes command 0, the UID, then each attribute id, with a 2-byte maximum length after ids 1,
    /// 2 and 3; BinaryWriter writes little-endian. Example: uid 7 with attributes [0, 3] gives 00
    /// 07 00 00 00 00 03 00 40, nine bytes.
    /// </summary>
    public static byte[] Request(uint uid, byte[] attributes)
    {
        // Allows one to six distinct ids; duplicates are rejected because AncsResponse stores
        // results keyed by id.
        if (attributes.Length is < 1 or > 6 || attributes.Distinct().Count() != attributes.Length)
        {
            throw new ArgumentException("Invalid attributes.");
        }
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write((byte)0);
        writer.Write(uid);
        foreach (byte id in attributes)
        {
            // Called only so that an unknown id throws before anything is written for it.
            Limit(id);
            writer.Write(id);
            if (id is 1 or 2 or 3)
            {
                writer.Write((ushort)Limit(id));
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The size string must be plain digits, with no sign or spaces, and may equal either the UTF-8
    /// byte count or the character count, while the byte count stays below 16384. Example: a
    /// 6-letter Cyrillic text is 12 bytes, so "12" and "6" pass and "10" fails.
    /// </summary>
    public static bool CompleteMessage(string body, string size)
    {
        if (!int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out int declared) ||
            declared < 0)
        {
            return false;
        }
        int bytes = Utf8.GetByteCount(body);
        return bytes < Limit(3) && (declared == bytes || declared == body.Length);
    }
}

/// <summary>Streaming validator for one CRC-checked Data Source response.</summary>
internal sealed class AncsResponse
{
    private readonly uint _uid;
    private readonly byte[] _attributes;
    private readonly byte[] _buffer;
    private int _length;

    public AncsResponse(uint uid, byte[] attributes)
    {
        _uid = uid;
        // Copied so that later changes to the caller's array cannot alter the expected order.
        _attributes = attributes.ToArray();
        // Sized for the largest reply allowed: 5 header bytes plus, per attribute, 3 bytes of id
        // and length and its Limit. For [0, 3] that is 5 + 259 + 16387 = 16651.
        _buffer = new byte[5 + attributes.Sum(id => AncsProtocol.Limit(id) + 3)];
    }

    /// <summary>
    /// Accumulates fragments and reparses from the start on each call. It returns null while the
    /// reply is incomplete, and the id-to-text map once every attribute is present with no extra
    /// bytes.
    /// </summary>
    public IReadOnlyDictionary<byte, string>? Append(ReadOnlySpan<byte> fragment)
    {
        if (fragment.Length == 0 || fragment.Length > _buffer.Length - _length)
        {
            throw new InvalidDataException("ANCS response exceeded its bound.");
        }
        fragment.CopyTo(_buffer.AsSpan(_length));
        _length += fragment.Length;
        if (_length < 5)
        {
            return null;
        }
        // The header must be command 0 followed by the requested UID; a reply for a different
        // command or UID raises ChannelConflict.
        if (_buffer[0] != 0 || BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(1)) != _uid)
        {
            throw new AncsConnectionException(BluetoothIssue.ChannelConflict, "");
        }
        Dictionary<byte, string> result = [];
        int offset = 5;
        foreach (byte expected in _attributes)
        {
            if (_length - offset < 3)
            {
                return null;
            }
            byte id = _buffer[offset];
            ushort declared = BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(offset + 1));
            offset += 3;
            // Attributes must arrive in the requested order, each no longer than its Limit.
            if (id != expected || declared > AncsProtocol.Limit(id))
            {
                throw new InvalidDataException("Invalid ANCS attribute.");
            }
            if (_length - offset < declared)
            {
                return null;
            }
            result.Add(id, AncsProtocol.Utf8.GetString(_buffer, offset, declared));
            offset += declared;
        }
        // Reached only after every attribute has parsed, so any surplus byte is an error.
        if (offset != _length)
        {
            throw new InvalidDataException("Trailing ANCS data.");
        }
        return result;
    }
}

internal sealed class AncsNotificationGoneException : IOException
{
    public AncsNotificationGoneException() : base("ANCS notification no longer exists.") { }
}
