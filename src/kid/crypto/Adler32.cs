using System.Security.Cryptography;

namespace kid.crypto {
    /// <summary>
    /// Adler-32 checksum (RFC 1950) as a HashAlgorithm. The 4-byte hash is big-endian, as zlib
    /// stores it: "Wikipedia" gives 11 E6 03 98. Each ComputeHash starts afresh.
    /// </summary>
    public class Adler32 : HashAlgorithm {
        private const uint Modulus = 65521;
        private uint a;
        private uint b;

        public Adler32() {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize() {
            a = 1;
            b = 0;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            for (int i = ibStart; i < ibStart + cbSize; i++) {
                a = (a + array[i]) % Modulus;
                b = (b + a) % Modulus;
            }
        }

        protected override byte[] HashFinal() {
            uint sum = (b << 16) | a;
            Initialize();
            return new byte[] { (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum };
        }
    }
}
