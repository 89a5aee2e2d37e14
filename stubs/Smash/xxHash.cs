// Stand-in for the Smash hashing library, which no package registry serves: the hashing itself is
// System.IO.Hashing's xxHash64 and xxHash128 over the UTF-8 bytes of a string, with seed 0.
using System.IO.Hashing;
using System.Linq;
using System.Text;

namespace Smash
{
    public static class xxHash
    {
        public static Hash64 Create64()
        {
            return new Hash64();
        }

        public class Hash64
        {
            private readonly XxHash64 _hash = new XxHash64();

            public void Write(string text)
            {
                _hash.Append(Encoding.UTF8.GetBytes(text));
            }

            public ulong Compute()
            {
                return _hash.GetCurrentHashAsUInt64();
            }
        }
    }

    public struct Hash128
    {
        private readonly byte[] _bytes;

        private Hash128(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static Hash128 Compute(string text)
        {
            return new Hash128(XxHash128.Hash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The 32 hex digits of the hash.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(_bytes.Select(b => b.ToString("x2")));
        }
    }
}
