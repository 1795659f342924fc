/*
 * Resolves an Int32 identifier to a string stored in an encrypted manifest resource of this
 * assembly and caches interned results in a StringInternTable. On the first miss, ResolveString
 * opens the resource, reads a key-layout header and builds a mixing key from callerSeed, the
 * AssemblyFingerprint value and fixed terms. Each identifier then maps to a stream offset holding
 * an optional key, a flagged length word and the payload. The payload is decrypted by
 * PayloadCipher, possibly XORed with the public key token and decompressed. The state field
 * collects the caller checks and steers later branches; everything runs under a lock on cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

#region static class, ResourceStringDecoder

internal static class ResourceStringDecoder
{
    private static Byte[] sharedKey;

    /// <summary>
    /// Flag bits recording what kind of frame triggered type initialization.
    /// </summary>
    private static CallerFlags callerFlags;

    private static PayloadReader reader;

    private static StringInternTable cache;

    /// <summary>
    /// Mixing key computed on the first miss; it is reused on later misses and for unmasking
    /// per-entry keys.
    /// </summary>
    private static Int32 keySeed;

    private static Int32 state;

    private static Int16 sharedKeyLength;

    private static Byte[] publicKeyToken;

    /// <summary>
    /// Set by the static constructor, then folded into the mixing key and zeroed when the resource
    /// is first opened.
    /// </summary>
    private static Int32 callerSeed;

    #region Constructors (1)

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ResourceStringDecoder()
    {
        var seed = -1267478597;
        var offset = 901667372 + seed;
        cache = new StringInternTable(-1633289333 - seed ^ offset);

        var frameIndex = 1;
        // StackTrace(1, false) skips this constructor's own frame, so frame 0 is the method whose
        // access triggered type initialization.
        var stackTrace = new StackTrace(frameIndex, false);
        frameIndex--;
        var frame = stackTrace.GetFrame(frameIndex);
        var value = -~ -~ -~~ -(-~~ ((seed ^ 1075156134) - offset)) ^ -~~ -(-~ -~~ (seed + 1319086203 + offset));
        var currentMethod = (frame == null) ? null : frame.GetMethod();

        if (frame != null)
        {
            value ^= -~ -~~ -(-~~ (-1947469405 - seed - offset));
        }

        var type = (currentMethod == null) ? null : currentMethod.DeclaringType;

        // Exactly one flag is set: RuntimeMethodHandle for a reflection frame, UnknownCaller when
        // no type was found, ForeignAssembly for another assembly's type, and OwnAssembly
        // otherwise. Each case also XORs a different term into value.
        if (type == typeof(RuntimeMethodHandle))
        {
            callerFlags |= CallerFlags.RuntimeMethodHandle;
            value ^= (seed + 901667589 ^ offset) + frameIndex;
        }
        else if (type == null)
        {
            value ^= ~ -~ -(-~ -~~ -~ (-901704420 - seed + offset));
            callerFlags |= CallerFlags.UnknownCaller;
        }
        else if (type.Assembly != typeof(ResourceStringDecoder).Assembly)
        {
            callerFlags |= CallerFlags.ForeignAssembly;
            value ^= 1625869589 + seed - offset;
        }
        else
        {
            value ^= -~~ -~ -~ -~ (-901686343 - seed ^ offset) - frameIndex;
            callerFlags |= CallerFlags.OwnAssembly;
        }

        // callerSeed starts at 0, so this stores value; ResolveString later reads it and clears
        // it.
        callerSeed += value;
    }

    #endregion

    #region internal methods (1)

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static String ResolveString(Int32 pos)
    {
        var seedA = 2113346460;
        var seedB = seedA + -2033309656;

        // One lock guards the cache, the reader and every static field used below, so lookups from
        // several threads run one at a time.
        lock (cache)
        {
            Int32 mixKey;
            Int32 position;
            Int32 length;
            Byte[] key;

            // The loop repeats only to follow a redirect entry, checking the cache for the new
            // identifier before reading again.
            while (true)
            {
                // A cached string returns at once without touching the stream. Entries flagged to
                // skip interning are never cached, so they are read and decoded again on every
                // call.
                var cachedString = cache.Find(pos);

                if (cachedString != null)
                    return cachedString;

                // First miss, or first miss after the reader was released: open the resource and
                // derive the key material.
                if (reader == null)
                {
                    var me = Assembly.GetExecutingAssembly();
                    var calling = System.Reflection.Assembly.GetCallingAssembly();

                    state |= -2099974942 - seedA ^ seedB;

                    var resourceName = new StringBuilder();
                    var chars = seedA + -1655914328 + seedB;
                    // The resource name is built from five Int32 values, two characters each,
                    // giving ten characters. Each value gives its low 16 bits then its high 16
                    // bits, except the last, which is taken the other way round.
                    resourceName.Append((Char)chars).Append((Char)(chars >> 16));
                    chars = -1565032610 - seedA ^ seedB;
                    resourceName.Append((Char)chars).Append((Char)(chars >> 16));
                    chars = (seedA ^ 1497004117) - seedB;
                    resourceName.Append((Char)chars).Append((Char)(chars >> 16));
                    chars = -1564835989 - seedA ^ seedB;
                    resourceName.Append((Char)chars).Append((Char)(chars >> 16));
                    chars = -1656110939 + seedA + seedB;
                    resourceName.Append((Char)(chars >> 16)).Append((Char)chars);
                    var stream = me.GetManifestResourceStream(resourceName.ToString());
                    // Without the resource in the assembly there is nothing to read.
                    if (stream == null)
                        return null;

                    // The same frame inspection as in the static constructor, but the result goes
                    // into state rather than callerFlags.
                    var frameIndex = 1;
                    var stackTrace = new StackTrace(frameIndex, false);
                    state ^= -2101578210 - seedA ^ seedB | frameIndex;
                    frameIndex--;
                    var frame = stackTrace.GetFrame(frameIndex);
                    var currentMethod = (frame == null) ? null : frame.GetMethod();

                    state ^= frameIndex + (seedA + 2101584160 + seedB);
                    var type = (currentMethod == null) ? null : currentMethod.DeclaringType;

                    if (frame == null)
                    {
                        state ^= (seedA ^ 2034206699) - seedB;
                    }

                    var check = (type == typeof(RuntimeMethodHandle));

                    state ^= 2101584192 + seedA + seedB;

                    if (!check)
                    {
                        check = (type == null);

                        if (check)
                        {
                            state ^= (seedA ^ 2034206667) - seedB;
                        }
                    }

                    // stackTrace is never null here, so the bit of value 32 in state flips exactly
                    // when the frame's type was RuntimeMethodHandle or missing.
                    if (check == (stackTrace != null))
                    {
                        state = 32 ^ state;
                    }

                    state ^= -2033303802 + seedA ^ seedB | frameIndex + 1;

                    reader = new PayloadReader(stream);

                    // Header: a nonzero key mode is the byte length of one shared key for all
                    // entries. Zero means a key length follows, and a length of -1 makes each
                    // entry carry its own key length.
                    var keyMode = (Int16)(reader.ReadInt16() ^ (Int16)(-~ -~ -~~ -~ (2033331489 - seedA + seedB)));

                    if (keyMode == 0)
                    {
                        sharedKeyLength = (Int16)(reader.ReadInt16() ^ (Int16)(-~~ -(-~ -~~ (seedA + 2101584904 ^ seedB))));
                    }
                    else
                    {
                        sharedKey = reader.ReadBytes(keyMode);
                    }

                    calling = me;
                    AssemblyName currentAssemblyName;

                    try
                    {
                        currentAssemblyName = calling.GetName();
                    }

                    catch
                    {
                        currentAssemblyName = new AssemblyName(calling.FullName);
                    }

                    // The token always comes from this assembly, whatever the calling assembly
                    // was; an empty token is stored as null.
                    publicKeyToken = currentAssemblyName.GetPublicKeyToken();

                    if (publicKeyToken != null && publicKeyToken.Length == 0)
                    {
                        publicKeyToken = null;
                    }

                    // callerSeed is read and cleared, so any later opening of the resource sees 0
                    // here. The fingerprint's low 32 bits and the fixed terms complete the key.
                    mixKey = callerSeed;
                    callerSeed = 0;
                    var fingerprint = AssemblyFingerprint.GetFingerprint();

                    mixKey ^= (Int32)(UInt32)fingerprint;
                    mixKey ^= -1030271604 - seedA - seedB;
                    mixKey ^= (seedA ^ 2033758570 ^ seedB) + ~ -(-~~ -~ -~ (2033309347 - seedA + seedB));
                    mixKey ^= -~ -~~ -(-~~ (716966134 + seedA ^ seedB));
                    state = state & (seedA ^ 1993187378) + seedB ^ (-2101578532 - seedA ^ seedB);
                    keySeed = mixKey;

                    if (((Int32)callerFlags & ~ -(-~~ -~ -~ (2101584013 + seedA | seedB))) == 0)
                    {
                        state = (seedA ^ -2033419158) + seedB;
                    }
                }
                else
                {
                    // Later misses reuse the stored key instead of recomputing it.
                    mixKey = keySeed;
                }

                // For one particular state value, the lookup returns a fixed three-character
                // string and reads nothing from the resource.
                if (state == seedA + -2033265694 - seedB)
                {
                    var specialString = new Char[3];
                    specialString[0] = (Char)((-2033342712 ^ seedA) + seedB);
                    specialString[1] = '0';
                    specialString[2] = (Char)(-2033309568 + seedA - seedB);
                    return new String(specialString);
                }

                // The identifier, the mixing key and fixed terms give the entry's byte offset, so
                // the resource stream must be seekable.
                position = pos ^ -1777626484 - seedA + seedB ^ mixKey;
                position ^= -1946589642 + seedA - seedB;
                reader.GetStream().Position = (Int64)position;

                if (sharedKey != null)
                {
                    key = sharedKey;
                }
                else
                {
                    Int16 keySize;

                    if (sharedKeyLength == -1)
                    {
                        keySize = (Int16)(reader.ReadInt16() ^ 2033304714 - seedA + seedB ^ position);
                    }
                    else
                    {
                        keySize = sharedKeyLength;
                    }

                    if (keySize == 0)
                    {
                        key = null;
                    }
                    else
                    {
                        key = reader.ReadBytes(keySize);

                        for (var i = 0; i != key.Length; ++i)
                        {
                            // Per-entry key bytes are unmasked with keySeed bytes taken low byte
                            // first: shifts of 0, 8, 16 and 24 for i & 3 from 0 to 3, then
                            // repeating.
                            key[i] ^= (Byte)(keySeed >> ((i & 3) << 3));
                        }
                    }
                }

                // The length word is unmasked with the position, fixed terms and the mixing key.
                // One reserved value marks a redirect whose next four bytes encode another
                // identifier.
                length = reader.ReadInt32() ^ position ^ -~ -~ -~~ -~ ((-992919896 ^ seedA) - seedB) ^ mixKey;

                if (length != (2101584030 + seedA | seedB))
                {
                    break;
                }

                var redirect = reader.ReadBytes(4);
                pos = (seedA ^ 992919889) + seedB ^ mixKey;
                // Redirect bytes combine with byte 2 lowest, then bytes 0 and 3, and byte 1
                // highest, XORed with a term derived from the key. The string is then cached under
                // the new identifier, so asking again for the original one follows the redirect
                // each time.
                pos = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ -pos;
            }

            // Three flags sit in high bits of the length word: skip interning and caching, one
            // byte per character, and compressed. Masking them off leaves the payload byte count.
            var doNotIntern = (length & -1496438744 + seedA - seedB) != 0;
            var isAscii = (length & seedA + 114173992 - seedB) != 0;
            var isCompressed = (length & (-1027842208 - seedA ^ seedB)) != 0;
            length &= -1993222185 - seedA | seedB;

            var array = PayloadCipher.Decrypt(key, reader.ReadBytes(length));

            // Runs when exactly one of two conditions holds: a token is present, or state differs
            // from a fixed value. Each byte is XORed with token byte i & 7 rotated left by 3 bits
            // (0x81 becomes 0x0C), so the token is read as 8 bytes.
            if ((publicKeyToken != null) != (state != seedA + 2103191846 + seedB))
            {
                for (var i = 0; i < length; i++)
                {
                    var tokenByte = publicKeyToken[7 & i];
                    tokenByte = (Byte)((tokenByte << 3) | (tokenByte >> 5));
                    array[i] = (Byte)(array[i] ^ tokenByte);
                }
            }

            var l2 = state - 12;

            Byte[] unobfuscatedBytes;
            Int32 numUnobfuscatedBytes;

            if (!isCompressed)
            {
                numUnobfuscatedBytes = length;
                unobfuscatedBytes = array;
            }
            else
            {
                // A compressed payload starts with its decompressed size, stored as bytes 2, 3, 0,
                // 1 from low to high. Decompression begins after those four bytes.
                numUnobfuscatedBytes = (array[2] | (array[0] << 16) | (array[3] << 8) | (array[1] << 24));
                unobfuscatedBytes = new Byte[numUnobfuscatedBytes];
                Decompress(array, 4, unobfuscatedBytes);
            }

            String v;

            // One byte per character is used only when the flag is set and state produced the
            // expected l2. Otherwise the bytes are read as UTF-16 little-endian.
            if (isAscii && l2 == (2032848930 ^ seedA ^ seedB))
            {
                var rv = new Char[numUnobfuscatedBytes];

                for (var i = 0; i < numUnobfuscatedBytes; i++)
                {
                    rv[i] = (Char)unobfuscatedBytes[i];
                }

                v = new String(rv);
            }
            else
            {
                v = System.Text.Encoding.Unicode.GetString(unobfuscatedBytes, 0, unobfuscatedBytes.Length);
            }

            l2 += 2101584159 + seedA + seedB + (3 & l2) << 5;

            // Unless l2 reaches one fixed value, the decoded text is replaced by a number computed
            // from length, pos and l2, formatted with a one-character format string.
            if (l2 != (2032846786 ^ seedA) - seedB)
            {
                var number = length + pos ^ 2034246224 - seedA + seedB ^ l2 & (2033341261 ^ seedA) - seedB;
                var format = new StringBuilder();
                var filler = 2033309744 - seedA + seedB;
                format.Append((Char)((Byte)filler));
                v = number.ToString(format.ToString());
            }

            // Only interned strings are cached. Once the table reaches a fixed entry count, the
            // stream is closed and key material dropped, so a later miss reopens the resource.
            if (!doNotIntern)
            {
                v = String.Intern(v);

                cache.Insert(pos, v);

                if (cache.Count() == (seedA ^ 2033343087 ^ seedB))
                {
                    reader.Release();
                    reader = null;
                    publicKeyToken = null;
                    sharedKey = null;
                }
            }

            return v;
        }
    }

    #endregion

    #region private methods (1)

    /// <summary>
    /// Decodes an LZ-style stream into target until it is full. One flags byte governs the next
    /// eight items, lowest bit first. A clear bit copies one literal byte; a set bit reads two
    /// bytes as a back-reference. The length is the first byte's top six bits plus 3 (3 to 66), and
    /// the distance is its low two bits joined with the second byte (0 to 1023). Bytes 0x0C 0x05
    /// copy 6 bytes from 5 back; overlapping copies repeat a pattern.
    /// </summary>
    private static void Decompress(Byte[] source, Int32 offset, Byte[] target)
    {
        var written = 0;
        var flags = 0;
        var mask = 128;
        var targetLength = target.Length;

        while (written < targetLength)
        {
            // mask starts at 128, so the very first pass reads a flags byte.
            if ((mask <<= 1) == 256)
            {
                mask = 1;
                flags = source[offset++];
            }

            if ((flags & mask) != 0)
            {
                var count = (source[offset] >> 2) + 3;
                var distance = ((source[offset] << 8) | source[offset + 1]) & 1023;
                offset += 2;
                var from = written - distance;

                // A reference before the start of output ends decoding and leaves the rest of
                // target as zeros.
                if (from < 0)
                {
                    return;
                }

                // Copying stops at the end of target even if the reference asks for more.
                while (--count >= 0 && written < targetLength)
                {
                    target[written++] = target[from++];
                }
            }
            else
            {
                target[written++] = source[offset++];
            }
        }
    }

    #endregion

    #region sealed class, StringInternTable

    /// <summary>
    /// Open-addressing table from Int32 keys to strings with linear probing over a power-of-two
    /// slot array. The home slot is key &amp; (size - 1), which is never negative. A slot is empty
    /// when its Value is null, and Insert grows the table once more than half the slots are used,
    /// so probes reach an empty slot.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class StringInternTable
    {
        #region Constructors (2) 

        public StringInternTable()
        {
            slots = new Slot[16];
        }

        public StringInternTable(Int32 initSize)
        {
            Int32 groupSize = 16;
            // Size is the smallest power of two from 16 up that reaches twice initSize: a request
            // of 20 goes 16, 32, then 64 slots. If the doubling overflows, the size falls back to
            // 16.
            initSize <<= 1;

            for (; groupSize < initSize && groupSize > 0; groupSize <<= 1)
            {
            }

            if (groupSize < 0)
            {
                groupSize = 16;
            }

            slots = new Slot[groupSize];
        }

        #endregion

        #region Methods (4) 

        public Int32 Count()
        {
            return count;
        }

        /// <summary>
        /// Doubles the slot array and reinserts each non-empty slot, recounting as it goes; if
        /// doubling overflows, the table is left unchanged.
        /// </summary>
        private void Grow()
        {
            var table = slots;
            var oldSize = table.Length;
            var newSize = oldSize * 2;

            if (newSize <= 0)
            {
                return;
            }

            var newTable = new Slot[newSize];
            var newCount = 0;

            for (var i = 0; i < oldSize; ++i)
            {
                var pos = table[i].Value;

                if (pos != null)
                {
                    var hash = table[i].Key;
                    var idx = hash & (newSize - 1);

                    while (true)
                    {
                        if (newTable[idx].Value == null)
                        {
                            newTable[idx].Value = pos;
                            newTable[idx].Key = hash;
                            ++newCount;
                            break;
                        }

                        ++idx;

                        if (idx >= newSize)
                        {
                            idx = 0;
                        }
                    }
                }
            }

            this.slots = newTable;
            count = newCount;
        }

        /// <summary>
        /// Probes from the key's home slot until it finds a matching key or an empty slot. Empty
        /// slots hold Key 0, so Find(0) may stop on one and return null.
        /// </summary>
        public String Find(Int32 hash)
        {
            Slot[] mapTable = slots;
            Int32 mapLength = mapTable.Length;
            Int32 idx = hash & (mapLength - 1);
            String str = null;

            while (true)
            {
                if (mapTable[idx].Key == hash)
                {
                    str = mapTable[idx].Value;
                    break;
                }

                if (mapTable[idx].Value == null)
                {
                    break;
                }

                idx++;

                if (idx >= mapLength)
                {
                    idx = 0;
                }
            }

            return str;
        }

        /// <summary>
        /// A matching key gets its value replaced without changing count. A new key takes the first
        /// empty slot, and a count above half the length triggers Grow.
        /// </summary>
        public void Insert(Int32 hash, String pos)
        {
            Slot[] sic = slots;
            Int32 sicLength = sic.Length;
            Int32 sicThreshold = sicLength >> 1;
            Int32 idx = hash & (sicLength - 1);

            while (true)
            {
                Int32 currentHash = sic[idx].Key;
                Boolean flag = sic[idx].Value == null;

                if (currentHash == hash || flag)
                {
                    sic[idx].Value = pos;

                    if (flag)
                    {
                        sic[idx].Key = hash;
                        count++;

                        if (count > sicThreshold)
                        {
                            Grow();
                        }
                    }

                    return;
                }

                idx++;

                if (idx >= sicLength)
                {
                    idx = 0;
                }
            }
        }

        #endregion

        internal struct Slot
        {
            public Int32 Key;

            public String Value;
        }

        private Slot[] slots;

        private Int32 count;
    }

    #endregion

    #region enum, CallerFlags

    /// <summary>
    /// Recorded by the static constructor; the values are distinct bits so they can be ORed
    /// together.
    /// </summary>
    internal enum CallerFlags
    {
        None = 0,
        UnknownCaller = 1,
        ForeignAssembly = 2,
        RuntimeMethodHandle = 4,
        OwnAssembly = 16
    }

    #endregion

    #region sealed class, PayloadReader

    /// <summary>
    /// Reads little-endian integers and byte blocks from the resource stream. Fixed-size reads
    /// throw EndOfStreamException if the stream ends early, while ReadBytes returns a shorter array
    /// instead.
    /// </summary>
    private sealed class PayloadReader
    {
        #region Constructors (1) 

        public PayloadReader(Stream fs)
        {
            stream = fs;
            buffer = new Byte[4];
        }

        #endregion

        #region Methods (7) 

        public Stream GetStream()
        {
            return stream;
        }

        public Int16 ReadInt16()
        {
            FillBuffer(2);
            return (Int16)(buffer[0] | (buffer[1] << 8));
        }

        public Int32 ReadInt32()
        {
            FillBuffer(4);
            return (Int32)(buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24));
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a return of 0 means the
        /// stream has ended.
        /// </summary>
        private void FillBuffer(Int32 num)
        {
            Int32 numRead = 0;
            Int32 r;

            if (num == 1)
            {
                r = stream.ReadByte();

                if (r == -1)
                {
                    ThrowEndOfStream();
                }

                buffer[0] = (Byte)r;
                return;
            }

            do
            {
                r = stream.Read(buffer, numRead, num - numRead);

                if (r == 0)
                {
                    ThrowEndOfStream();
                }

                numRead += r;
            }
            while (numRead < num);
        }

        /// <summary>
        /// Closes the stream and drops the buffer, after which the reader can't be used;
        /// ResolveString therefore clears its reference.
        /// </summary>
        public void Release()
        {
            var current = stream;
            stream = null;

            if (current != null)
            {
                current.Close();
            }

            buffer = null;
        }

        /// <summary>
        /// A negative count throws, and a count of 0 returns an empty array after a zero-length
        /// Read.
        /// </summary>
        public Byte[] ReadBytes(Int32 num)
        {
            if (num < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            var b = new Byte[num];
            var i = 0;

            do
            {
                var r = stream.Read(b, i, num);

                if (r == 0)
                {
                    break;
                }

                i += r;
                num -= r;
            }
            while (num > 0);

            if (i != b.Length)
            {
                var arr = new Byte[i];
                System.Buffer.BlockCopy(b, 0, arr, 0, i);
                b = arr;
            }

            return b;
        }

        #endregion

        private Stream stream;

        private Byte[] buffer;
    }

    #endregion
}

#endregion
