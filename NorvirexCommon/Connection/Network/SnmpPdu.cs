/*
 * Builds and parses SNMPv1 messages in BER. Encode nests tag-length-value blocks from the inside
 * out: each variable binding, the binding list, the PDU, and finally the message with version 0
 * and the community. Decode peels the blocks off in the same order with Read, which checks each
 * tag and length and throws InvalidDataException on a mismatch. Integers are written in two's
 * complement with the fewest bytes. OIDs pack the first two arcs into one byte and write the rest
 * in base 128.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Norvirex.Connection.Network
{
    /// <summary>
    /// An SNMPv1 message in BER. Values are long (INTEGER), byte[] (OCTET STRING) or null (NULL).
    /// </summary>
    public class SnmpPdu
    {
        /// <summary>
        /// SNMP PDU tags are context-specific constructed values: 0xa0 plus the PDU number.
        /// </summary>
        public const byte GetRequest = 0xa0;
        public const byte GetNextRequest = 0xa1;
        public const byte GetResponse = 0xa2;
        public const byte SetRequest = 0xa3;

        public string Community { get; set; }
        public byte Type { get; set; }
        public int RequestId { get; set; }
        public int ErrorStatus { get; set; }
        public int ErrorIndex { get; set; }
        public List<KeyValuePair<string, object>> VarBinds { get; set; } = new List<KeyValuePair<string, object>>();

        public byte[] Encode()
        {
            var varBinds = VarBinds.Select((v) => Tlv(0x30, Tlv(0x06, EncodeOid(v.Key)), EncodeValue(v.Value))).ToArray();
            var pdu = Tlv(Type, Integer(RequestId), Integer(ErrorStatus), Integer(ErrorIndex), Tlv(0x30, varBinds));
            // Version INTEGER 0 denotes SNMPv1; the community string is written as ASCII.
            return Tlv(0x30, Integer(0), Tlv(0x04, System.Text.Encoding.ASCII.GetBytes(Community)), pdu);
        }

        /// <exception cref="InvalidDataException">Not an SNMP message.</exception>
        public static SnmpPdu Decode(byte[] data)
        {
            int pos = 0;
            var message = Read(data, ref pos, 0x30);
            // Read returns a copy of the content, so positions restart at 0 inside it.
            pos = 0;
            Read(message, ref pos, 0x02);
            // The PDU tag is taken from the data rather than checked, so any tag there is accepted
            // and stored as Type.
            var result = new SnmpPdu() { Community = System.Text.Encoding.ASCII.GetString(Read(message, ref pos, 0x04)), Type = message[pos] };
            var pdu = Read(message, ref pos, result.Type);
            pos = 0;
            result.RequestId = (int)ToLong(Read(pdu, ref pos, 0x02));
            result.ErrorStatus = (int)ToLong(Read(pdu, ref pos, 0x02));
            result.ErrorIndex = (int)ToLong(Read(pdu, ref pos, 0x02));
            var list = Read(pdu, ref pos, 0x30);
            // Each pass reads one binding SEQUENCE. Read moves pos forward, so the loop stops at
            // the end of the list or throws on a truncated binding.
            for (pos = 0; pos < list.Length;)
            {
                var varBind = Read(list, ref pos, 0x30);
                int inner = 0;
                var oid = DecodeOid(Read(varBind, ref inner, 0x06));
                // The value tag is read from the data: INTEGER becomes a long, OCTET STRING stays
                // bytes, and every other type (NULL included) becomes null.
                var tag = varBind[inner];
                var value = Read(varBind, ref inner, tag);
                result.VarBinds.Add(new KeyValuePair<string, object>(oid, tag == 0x02 ? ToLong(value) : tag == 0x04 ? value : null));
            }
            return result;
        }

        /// <summary>
        /// Any value that is not bytes or null goes through Convert.ToInt64, so int, uint or
        /// numeric strings all encode as INTEGER, and unconvertible types throw.
        /// </summary>
        private static byte[] EncodeValue(object value)
        {
            switch (value)
            {
                case byte[] octets:
                    return Tlv(0x04, octets);
                case null:
                    return new byte[] { 0x05, 0x00 };
                default:
                    return Integer(Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// Bytes are taken low first until the remainder is pure sign extension. For 200, C8 leaves
        /// 0, but C8 has its top bit set, so 00 is added, giving 02 02 00 C8. For -1, FF leaves -1
        /// with the top bit set, giving 02 01 FF. For 0, the result is 02 01 00.
        /// </summary>
        private static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
            return Tlv(0x02, bytes.ToArray());
        }

        private static long ToLong(byte[] content)
        {
            // Starts from -1 when the top bit is set, so the shifts sign-extend: FF 38 gives -200,
            // and empty content gives 0.
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (var b in content)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        private static byte[] EncodeOid(string oid)
        {
            var parts = oid.Split('.').Select(uint.Parse).ToArray();
            // The first byte packs arcs one and two as 40*a+b, so 1.3 gives 43. An OID with fewer
            // than two arcs throws here.
            var bytes = new List<byte> { (byte)(parts[0] * 40 + parts[1]) };
            foreach (var part in parts.Skip(2))
            {
                var group = new List<byte> { (byte)(part & 0x7f) };
                // Higher 7-bit groups go in front with bit 0x80 set, so 59999 becomes 83 D4 5F.
                for (var rest = part >> 7; rest > 0; rest >>= 7)
                {
                    group.Insert(0, (byte)(0x80 | (rest & 0x7f)));
                }
                bytes.AddRange(group);
            }
            return bytes.ToArray();
        }

        private static string DecodeOid(byte[] content)
        {
            // Splits the first byte with / and % 40, so 43 gives 1.3. Later bytes add 7 bits each,
            // and a byte below 0x80 closes an arc.
            var parts = new List<uint> { (uint)content[0] / 40, (uint)content[0] % 40 };
            uint part = 0;
            foreach (var b in content.Skip(1))
            {
                part = (part << 7) | (uint)(b & 0x7f);
                if (b < 0x80)
                {
                    parts.Add(part);
                    part = 0;
                }
            }
            return string.Join(".", parts);
        }

        private static byte[] Tlv(byte tag, params byte[][] contents)
        {
            var content = contents.SelectMany((c) => c).ToArray();
            // Short form below 128 bytes; above that, 0x81 plus one byte up to 255, then 0x82 plus
            // two big-endian bytes, so 300 gives 82 01 2C.
            var length = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
                : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        private static byte[] Read(byte[] data, ref int pos, byte tag)
        {
            // Both the tag byte and the first length byte must be present, and the tag must match
            // the expected one.
            if (pos + 2 > data.Length || data[pos] != tag)
            {
                throw new InvalidDataException("Unexpected BER tag.");
            }
            int length = data[pos + 1];
            pos += 2;
            if (length >= 0x80)
            {
                // In the long form, the low seven bits give the number of length bytes, which are
                // read big-endian, so 81 C8 means 200.
                int count = length & 0x7f;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            if (pos + length > data.Length)
            {
                throw new InvalidDataException("BER length past the end.");
            }
            // Content is copied out, so callers index the result from 0.
            var content = data.Skip(pos).Take(length).ToArray();
            pos += length;
            return content;
        }
    }
}
