/*
 * Turns key text into checked bytes for ActivationKey.ParseKey. Base32.Decode maps each group of
 * eight characters to five bytes, and RC4 decrypts them with a keystream seeded from a password.
 * Fletcher16 then checks the result. An RC4 instance keeps its position in the keystream, so what
 * NextPseudorandom returns depends on how many bytes were drawn before.
 */
using System;
using System.Linq;
using System.Text;

namespace Mimerex.ActivationKey
{
    internal static class Base32 // Specifikace https://tools.ietf.org/html/rfc4648#section-6
    {
        public static byte[] Decode(string Input)
        {
            // Eight characters carry 40 bits, so only a positive multiple of 8 fills whole
            // five-byte groups.
            if ((Input.Length <= 0) || (Input.Length % 8 != 0))
                throw new ActivationKeyException(); // Neplatná délka dat.

            // Data size.
            byte[] Data = new byte[((Input.Length / 8) * 5)];
            // Conversion to ASCII.
            byte[] IB = Encoding.ASCII.GetBytes(Input.ToCharArray());

            UInt64 Accumulator = 0;
            int BitCounter = 0;
            int Index = 0;
            for (int i = 0; i < IB.Length; i++)
            {
                // Char range check / decoding.
                byte InputChar = DecodeChar(IB[i]);

                // Accumulation.
                Accumulator = (Accumulator << 5) | ((UInt64)(InputChar & 0x1F));
                BitCounter += 5;

                // Saving bits from the accumulator.
                if (BitCounter >= 40)
                {
                    // Replacing UInt64[x]LSB as 8bits into byte[y].
                    for (int j = Index + 4; j >= Index; j--)
                    {
                        // The first character of a group fills the top five bits, and the 40 bits
                        // leave big-endian: the group AAAAAAAB holds 1 and becomes 00 00 00 00 01.
                        Data[j] = (byte)(Accumulator & 0xFF);
                        Accumulator = Accumulator >> 8;
                    }

                    Index += 5;
                    Accumulator = 0;
                    BitCounter = 0;
                }
            }
            return Data;
        }

        private static byte DecodeChar(byte Input)
        {
            // (65 - 72; 74 - 78; 80 - 90; 50 - 57) => (0 - 7; 8 - 12; 13 - 23; 24 - 31).
            if (Input >= 65 && Input <= 72)
                return (byte)(Input - 65);
            if (Input >= 74 && Input <= 78)
                return (byte)(Input - 74 + 8);
            if (Input >= 80 && Input <= 90)
                return (byte)(Input - 80 + 13);
            if (Input >= 50 && Input <= 57)
                return (byte)(Input - 50 + 24);
            throw new ActivationKeyException(); // Neplatný znak.
        }
    }

    public static class Fletcher16 // Specifikace https://en.wikipedia.org/wiki/Fletcher%27s_checksum
    {
        /// <summary>
        /// Keeps both sums modulo 255 from FromIndex to the end, with S2 in the high byte; bytes 1,
        /// 2 give S1 = 3, S2 = 4, so 0x0403. An empty range gives 0.
        /// </summary>
        public static ushort Compute(byte[] Data, int FromIndex)
        {
            ushort S1 = 0, S2 = 0;
            for (int i = FromIndex; i < Data.Length; i++)
            {
                S1 = (ushort)((S1 + (ushort)Data[i]) % 255);
                S2 = (ushort)((S2 + S1) % 255);
            }
            return (ushort)((S2 << 8) | S1);
        }
    }

    public class RC4 // Specifikace https://en.wikipedia.org/wiki/RC4
    {
        private byte[] State;
        private byte IndexI, IndexJ;

        public RC4(string Password)
        {
            DeriveKey(Password);
        }

        /// <summary>
        /// The ASCII password bytes repeat cyclically over the 256 steps. An empty password makes i
        /// % Key.Length divide by zero.
        /// </summary>
        private void DeriveKey(string Password)
        {
            State = new byte[256];
            for (int i = 0; i < 256; i++)
                State[i] = (byte)i;

            int j = 0;
            byte[] Key = Encoding.ASCII.GetBytes(Password.ToCharArray());
            for (int i = 0; i < 256; i++)
            {
                j = (j + State[i] + Key[i % Key.Length]) % 256;
                SwapState(i, j);
            }

            IndexI = IndexJ = 0;
        }

        /// <summary>
        /// The byte indexes wrap at 256 by themselves; the sum in the return is an int and needs
        /// the explicit % 256.
        /// </summary>
        public byte NextPseudorandom()
        {
            IndexI++;
            IndexJ += State[IndexI];

            SwapState(IndexI, IndexJ);

            return State[(State[IndexI] + State[IndexJ]) % 256];
        }

        /// <summary>
        /// Each output byte is the input XOR the next keystream byte XOR the previous input byte (0
        /// at the start). It draws exactly one keystream byte per input byte.
        /// </summary>
        public byte[] DecodeData(byte[] Data)
        {
            byte[] DecData = new byte[Data.Length];

            byte PrevByte = 0;
            for (int i = 0; i < Data.Length; i++)
            {
                DecData[i] = (byte)(Data[i] ^ NextPseudorandom() ^ PrevByte);
                PrevByte = Data[i];
            }

            return DecData;
        }

        private void SwapState(int Index1, int Index2)
        {
            byte temp = State[Index1];
            State[Index1] = State[Index2];
            State[Index2] = temp;
        }
    }
}
