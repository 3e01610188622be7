/*
 * Represents a type-length-value record with a 16-bit type, a 16-bit length and a byte payload. It
 * is either parsed from a received buffer or built from a byte, an ASCII string, a 16- or 32-bit
 * integer or a raw block. ToBytes then writes it back as header plus payload, with integer
 * conversion done by ICQ helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;

 namespace ICQLibrary_NET {

    public struct TLV {
        /// <summary>
        /// Type
        /// </summary>
        public UInt16 Type;

        /// <summary>
        /// Length
        /// </summary>
        public UInt16 Length;

        /// <summary>
        /// Value
        /// </summary>
        public byte[] Data;

        public TLV(byte[] INData, UInt16 start) {
            // A struct constructor must assign every field before use, so this clears all of them
            // first and Data starts as null.
            this = default(TLV);
            Type = ICQ.BytesToUint16(INData, start);
            Length = ICQ.BytesToUint16(INData, (UInt16)(start + 2));

            try {
                Data = new byte[Length];
                // The payload begins four bytes after start, past the two 2-byte header fields.
                for (int ar = 0; ar <= Length - 1; ar++) Data[ar] = INData[(start + ar + 4)];
            }
            catch(Exception) {
                // If the declared length runs past the buffer end, it is clamped to the bytes that
                // remain. For example, a 10-byte buffer with start 2 gives 4.
                Length = (UInt16)Math.Max(0, INData.Length - start - 4);
                Array.Resize(ref Data, Length);
            }

        }

        public void CreateByteTlv(UInt16 INtype, byte INData) {
            Type = INtype;
            Length = 1;
            Data = new byte[] { INData };
        }

        public void CreateStringTlv(UInt16 INtype, string Text) {
            Type = INtype;
            // Counting characters matches the byte count, because ASCII encodes one byte per
            // character.
            Length = (UInt16)Text.Length;
            Data = Encoding.ASCII.GetBytes(Text);
        }

        public void CreateUint16Tlv(UInt16 INtype, UInt16 INData) {
            Type = INtype;
            Length = 2;
            Data = ICQ.Uint16toBytes(INData);
        }

        public void CreateUint32Tlv(UInt16 INtype, UInt32 INData) {
            Type = INtype;
            Length = 4;
            Data = ICQ.Uint32toBytes(INData);
        }

        public void CreateFromBlock(UInt16 InType, byte[] block) {
            Type = InType;
            Length = (UInt16)block.Length;
            Data = block;
        }

        public void AppendBlock(byte[] block) {
            List<byte> l = new List<byte>();
            try {
                // This lets a default struct, whose Data is null, be appended to as if it were
                // empty.
                l.AddRange(Data);
            }
            catch(Exception) {}
            l.AddRange(block);
            Data = l.ToArray();
            Length = (UInt16)Data.Length;
        }

        public byte[] ToBytes() {
            List<byte> l = new List<byte>();
            // The header is written as Type then Length, ahead of the payload.
            l.AddRange(ICQ.Uint16toBytes(Type));
            l.AddRange(ICQ.Uint16toBytes(Length));
            l.AddRange(Data);

            return l.ToArray();

        }
    }
}
