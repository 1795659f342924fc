/*
 * Derives a 64-bit fingerprint and keeps it encrypted in one shared TeaCipherState, which is also
 * the lock object. The hashed bytes are the executing assembly's public key token, its simple
 * name, the metadata token of AssemblyFingerprint, and a seed that the nested TokenSeed classes
 * build from their own metadata tokens. GetFingerprint decrypts the stored value on each call and
 * computes and stores a new one whenever that comes back as zero. GetFingerprint, Encrypt and
 * Decrypt each check the calling assembly and a stack frame three levels down, so the NoInlining
 * attributes keep the call depth those checks count on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static class AssemblyFingerprint
{
    /// <summary>
    /// Encrypted at construction from the value 0, which GetFingerprint treats as not yet computed;
    /// it is also the object GetFingerprint locks on.
    /// </summary>
    private static TeaCipherState cachedFingerprint = new TeaCipherState();

    #region internal methods

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Int64 GetFingerprint()
    {
        // A caller from another assembly, or one failing the frame check, gets 0 and the cache is
        // not touched. GetCallingAssembly looks one frame up, so inlining this method would change
        // its answer.
        if ((System.Reflection.Assembly.GetCallingAssembly() != typeof(AssemblyFingerprint).Assembly) || !IsCallerTrusted()) {
            return 0L;
        }

        Int64 cachedValue;

        // The lock makes decrypt, compute and store one step, so threads making concurrent first
        // calls do not each write the cache.
        lock (cachedFingerprint)
        {
            cachedValue = cachedFingerprint.Decrypt();

            // A computed fingerprint that happens to equal 0 can't be told apart from the unset
            // marker, so it is recomputed on every call.
            if (cachedValue == 0L)
            {
                var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                var data = new List<Byte>();
                AssemblyName currentAssemblyName;

                try
                {
                    currentAssemblyName = currentAssembly.GetName();
                }

                catch
                {
                    // If GetName throws, the name is parsed from the full display name instead.
                    currentAssemblyName = new AssemblyName(currentAssembly.FullName);
                }

                var currentToken = currentAssemblyName.GetPublicKeyToken();

                // An empty token is treated like a missing one, so an assembly without a strong
                // name adds no token bytes.
                if ((currentToken != null) && (currentToken.Length == 0)) {
                    currentToken = null;
                }

                if (currentToken != null) {
                    data.AddRange(currentToken);
                }

                // Encoding.Unicode is UTF-16 little-endian, so each character of the name adds two
                // bytes.
                data.AddRange(System.Text.Encoding.Unicode.GetBytes(currentAssemblyName.Name));

                var typeToken = GetMetadataToken(typeof(AssemblyFingerprint));
                var seed = TokenSeedFive.ComputeSeed();

                // The two Int32 values are interleaved byte by byte: typeToken bytes in the order
                // 3, 1, 2, 0 and seed bytes in the order 2, 0, 1, 3, where byte 0 is the lowest.
                // This order feeds the hash, so changing it changes every fingerprint.
                data.Add((Byte)(typeToken >> 24));
                data.Add((Byte)(seed >> 16));
                data.Add((Byte)(typeToken >> 8));
                data.Add((Byte)seed);
                data.Add((Byte)(typeToken >> 16));
                data.Add((Byte)(seed >> 8));
                data.Add((Byte)typeToken);
                data.Add((Byte)(seed >> 24));

                var length = data.Count;
                UInt64 hash = 0;

                // Per-byte mixing in 64-bit arithmetic that wraps on overflow. For a first byte of
                // 1, hash becomes 1, then 1 + (1 << 20) = 1048577, then 1048577 ^ (1048577 >> 12)
                // = 1048577 ^ 256 = 1048833. Each list entry is overwritten with zero once it is
                // consumed.
                for (Int32 i = 0; i != length; i++)
                {
                    hash += data[i];
                    hash += (hash << 20);
                    hash ^= (hash >> 12);
                    data[i] = (Byte)0;
                }

                // Final mixing spreads the last bytes into the high bits. The value is then cast
                // to Int64 with its bit pattern kept and XORed with a fixed constant.
                hash += (hash << 6);
                hash ^= (hash >> 22);
                hash += (hash << 30);
                cachedValue = (Int64) hash;
                cachedValue ^= -4570542938767612440L;
                cachedFingerprint.Encrypt(cachedValue);
            }
        }

        return cachedValue;
    }

    #endregion

    #region private methods

    /// <summary>
    /// Adds one stack level between the checked method and IsCallerFrameTrusted; the frame index
    /// used there relies on this extra call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Boolean IsCallerTrusted()
    {
        if (!IsCallerFrameTrusted()) {
            return false;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Boolean IsCallerFrameTrusted()
    {
        var stackTrace = new StackTrace();
        // Frame 0 is IsCallerFrameTrusted, frame 1 is IsCallerTrusted and frame 2 is the method
        // doing the check (GetFingerprint, Encrypt or Decrypt). Frame 3 is therefore whoever
        // called that method; when Encrypt or Decrypt is called from GetFingerprint, frame 3 is
        // GetFingerprint itself.
        var frame = stackTrace.GetFrame(3);
        var currentMethod = (frame == null) ? null : frame.GetMethod();
        var type = (currentMethod == null) ? null : currentMethod.DeclaringType;

        // Three cases are refused: a frame declared by RuntimeMethodHandle, which appears when the
        // call comes through reflection invocation, a missing frame, or a method with no declaring
        // type. Otherwise the frame's type must belong to this assembly.
        if (type == typeof(RuntimeMethodHandle)) {
            return false;
        }

        if (type == null) {
            return false;
        }

        if (type.Assembly != typeof(AssemblyFingerprint).Assembly) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Metadata tokens are fixed within one compiled assembly, so every value derived from them is
    /// stable for a build but can differ between builds.
    /// </summary>
    private static Int32 GetMetadataToken(Type type)
    {
        return type.MetadataToken;
    }

    #endregion

    #region sealed class, TokenSeedOne

    /// <summary>
    /// Each TokenSeed class folds seed-class metadata tokens through TokenMixer. The ComputeSeed
    /// calls form a chain that ends at TokenSeedThree, the only one that calls no other
    /// ComputeSeed, so the recursion terminates.
    /// </summary>
    private sealed class TokenSeedOne
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Combine(GetMetadataToken(typeof(TokenSeedSix)), GetMetadataToken(typeof(TokenSeedThree)) ^ TokenMixer.Mix(GetMetadataToken(typeof(TokenSeedOne)), TokenMixer.Fold(GetMetadataToken(typeof(TokenSeedTwo)), TokenSeedThree.ComputeSeed())));
        }
    }

    #endregion

    #region sealed class, TokenSeedTwo

    private sealed class TokenSeedTwo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Combine(GetMetadataToken(typeof(TokenSeedTwo)), TokenMixer.Fold(TokenMixer.Mix(GetMetadataToken(typeof(TokenSeedFour)), GetMetadataToken(typeof(TokenSeedFive))), TokenMixer.Fold(GetMetadataToken(typeof(TokenSeedSix)) ^ (-~ -~~ -(-~~ -280014635)), TokenSeedFour.ComputeSeed())));
        }
    }

    #endregion

    #region sealed class, TeaCipherState

    /// <summary>
    /// Keeps a 64-bit value as two enciphered Int32 halves, using a 32-round XTEA-style Feistel
    /// network with a four-word key. The key is rebuilt inside each call and zeroed afterwards
    /// rather than kept in a field. Shifts on Int32 here are arithmetic, and additions wrap.
    /// </summary>
    private sealed class TeaCipherState
    {
        private Int32 low;

        private Int32 high;

        #region Constructors (1)

        /// <summary>
        /// Encrypts 0 at construction, so the halves hold ciphertext from the start.
        /// </summary>
        internal TeaCipherState()
        {
            Encrypt(0L);
        }

        #endregion

        #region Methods (2)

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Int64 Decrypt()
        {
            // On a failed caller check this returns a fixed nonzero value instead of the stored
            // one.
            if ((System.Reflection.Assembly.GetCallingAssembly() != typeof(TeaCipherState).Assembly) || !IsCallerTrusted()) {
                return 2918384L;
            }

            var key = new Int32[4];
            key[3] = (-~ -~~ -(-~~ -428199772));
            key[1] = (-~ -~ -~~ -(-~~ -965172353));
            key[2] = (-~ -~ -~~ -~ -522788524);
            key[0] = (-~~ -~ -~ -~ 900347347);

            var v0 = this.low;
            var v1 = this.high;
            var d0 = (Int32)~ -(-~ -~~ -~ -~1640531525);
            var d1 = (Int32)~ -(-~ -~~ -(-~~957401312));

            for (Int32 i = 0; i != 32; ++i) {
                // The rounds run in reverse. Precedence makes each line ((v << 4 ^ v >> 5) + v) ^
                // (sum + key[...]). The first line indexes the key with bits 11 and 12 of the
                // running sum; the second uses bits 0 and 1 after the delta is subtracted.
                v1 -= ((v0 << 4) ^ (v0 >> 5)) + v0 ^ d1 + key[d1 >> 11 & 3];
                d1 -= d0;
                v0 -= ((v1 << 4) ^ (v1 >> 5)) + v1 ^ d1 + key[d1 & 3];
            }

            // The key words are wiped once used, so they do not stay in the array.
            for (Int32 j = 0; j != 4; ++j) {
                key[j] = (Int32) 0;
            }

            // The low half goes through UInt32 so it doesn't sign-extend over the high half: low
            // -1 with high 0 gives 4294967295, not -1.
            UInt64 c = ((UInt64) v1 << 32);
            c |= (UInt32) v0;
            return (Int64) c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Encrypt(Int64 h)
        {
            // When the caller check fails, the stored halves stay as they were.
            if ((System.Reflection.Assembly.GetCallingAssembly() != typeof(TeaCipherState).Assembly) || !IsCallerTrusted()) {
                return;
            }

            var key = new Int32[4];
             key[1] = (~ -(-~~ -~ -(-~~ -965172357)));
             key[0] = (-~~ -~ -~ -~ -~900347346);
             key[2] = (-~ -~~ -(-~~ -522788524));
             key[3] = (-~~ -(-~ -~ -~~ -428199771));

            var dw = (Int32)(-~ -~~ -~ -(-~~ 1640531527));
            // The low 32 bits go to x and the high 32 bits to y, matching how Decrypt reassembles
            // the result.
            var x = (Int32)h;
            var y = (Int32)(h >> 32);
            var val = (Int32) 0;

            for (Int32 i = 0; i != 32; ++i) {
                // Forward rounds: the sum starts at 0 and grows by the delta each round. x uses
                // sum bits 0 and 1 before the step and y uses bits 11 and 12 after it, mirroring
                // Decrypt.
                x += ((y << 4) ^ (y >> 5)) + y ^ val + key[val & 3];
                val += dw;
                y += ((x << 4) ^ (x >> 5)) + x ^ val + key[val >> 11 & 3];
            }

            for (Int32 j = 0; j != 4; ++j) {
                key[j] = (Int32) 0;
            }

            low = x;
            high = y;
        }

        #endregion
    }

    #endregion

    #region sealed class, TokenSeedThree

    private sealed class TokenSeedThree
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Fold(GetMetadataToken(typeof(TokenSeedThree)), TokenMixer.Combine(GetMetadataToken(typeof(TokenSeedFive)), TokenMixer.Mix(GetMetadataToken(typeof(TokenSeedOne)), TokenMixer.Fold(GetMetadataToken(typeof(TokenSeedSix)), TokenMixer.Combine(GetMetadataToken(typeof(TokenSeedFour)), GetMetadataToken(typeof(TokenSeedTwo)))))));
        }
    }

    #endregion

    #region sealed class, TokenSeedFour

    private sealed class TokenSeedFour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Mix(TokenMixer.Mix(TokenSeedSix.ComputeSeed(), TokenMixer.Combine(GetMetadataToken(typeof(TokenSeedFour)), TokenSeedOne.ComputeSeed())), GetMetadataToken(typeof(TokenSeedTwo)));
        }
    }

    #endregion

    #region static class, TokenMixer

    /// <summary>
    /// Three wrapping Int32 mixers. Because - and + bind tighter than ^, Combine is x ^ (y - c),
    /// Mix is (x - c1) ^ (y + c2) and Fold is x ^ ((y - c) ^ (x - y)). None is symmetric, so
    /// argument order matters.
    /// </summary>
    private static class TokenMixer
    {
        internal static Int32 Combine(Int32 x, Int32 y)
        {
            return x ^ y - (-~~ -(-~ -~~ -1085652736));
        }

        internal static Int32 Mix(Int32 x, Int32 y)
        {
            return (x - ~ -~ -( -~~ -~1144443698) ^ y + (~ -~ -(-~~ -~ -~ -533640824)));
        }

        internal static Int32 Fold(Int32 x, Int32 y)
        {
            return x ^ (y - (-~ -~~ -(-~~ 1853486650)) ^ (x - y));
        }
    }

    #endregion

    #region sealed class, TokenSeedFive

    /// <summary>
    /// Seed used by GetFingerprint. Through TokenSeedTwo it reaches TokenSeedFour, TokenSeedSix,
    /// TokenSeedOne and TokenSeedThree, so one call evaluates every seed class.
    /// </summary>
    private sealed class TokenSeedFive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Fold(TokenMixer.Mix(GetMetadataToken(typeof(TokenSeedOne)), TokenMixer.Fold(GetMetadataToken(typeof(TokenSeedFive)), GetMetadataToken(typeof(TokenSeedFour)))), TokenSeedTwo.ComputeSeed());
        }
    }

    #endregion

    #region sealed class, TokenSeedSix

    private sealed class TokenSeedSix
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Int32 ComputeSeed()
        {
            return TokenMixer.Fold(TokenMixer.Combine(TokenSeedOne.ComputeSeed() ^ -~~ -~ -~ -~ -527758449, GetMetadataToken(typeof(TokenSeedThree))), TokenMixer.Mix(GetMetadataToken(typeof(TokenSeedFive)) ^ GetMetadataToken(typeof(TokenSeedTwo)), ~ -~ -(-~~ -(-~~ 1501085360))));
        }
    }

    #endregion
}
