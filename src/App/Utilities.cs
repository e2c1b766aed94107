/*
 * String extension helpers and a static utility class used across the add-in. The string helpers
 * throw ArgumentNullException for a null receiver, then hand off to String.IndexOf or Split;
 * ReplaceAll rebuilds the string in one pass under a chosen comparison. Utilities gathers
 * independent helpers: clamps, SHA-256 and hex output, PEM parsing that feeds RSA signature
 * checks, a Win32 cue banner message, LoadLibrary probing, and zip extraction that drops entries
 * resolving outside the target folder. InitializeResolver must run before ResolveAssembly can find
 * anything, because it stores the directory that ResolveAssembly searches.
 */
#nullable enable
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace App
{
    /// <summary>
    /// Each string method passes a ResourceStrings value as the parameter name of the
    /// ArgumentNullException it throws for a null argument.
    /// </summary>
    internal static class StringExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ContainsWithComparison(this string source, string value, StringComparison comparison)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            if (value == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.A()); }
            // IndexOf returns 0 for an empty value, so an empty search string always counts as
            // contained.
            return source.IndexOf(value, comparison) >= 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ContainsChar(this string source, char value)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            return source.IndexOf(value) >= 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool StartsWithChar(this string source, char value)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            // An empty string has no first character, so it never starts with any char;
            // EndsWithChar applies the same rule to the last character.
            if (source.Length > 0 && source[0] == value)
            {
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool EndsWithChar(this string source, char value)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            return source.Length > 0 && source[source.Length - 1] == value;
        }

        public static string[] SplitOn(this string source, char separator, StringSplitOptions options)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            // The single separator is wrapped in an array so that the overload taking
            // StringSplitOptions can be used.
            return source.Split(new[] { separator }, options);
        }

        public static string ReplaceAll(this string source, string oldValue, string? newValue, StringComparison comparison)
        {
            if (source == null) { throw new ArgumentNullException(global::Resources.ResourceStrings.LW()); }
            // An empty oldValue would match at every position without advancing, so the source is
            // returned unchanged instead.
            if (string.IsNullOrEmpty(oldValue)) { return source; }
            // A null replacement is treated as empty, which deletes every match.
            if (newValue == null) { newValue = string.Empty; }

            int memberIndex = source.IndexOf(oldValue, 0, comparison);
            // With no match, the same instance is returned and no builder is allocated.
            if (memberIndex < 0) { return source; }

            var sb = new global::System.Text.StringBuilder(source.Length);
            int copied = 0;
            // Example: source "a-b-c", oldValue "-", newValue "+": the match at 1 appends "a+",
            // the match at 3 appends "b+", copied ends at 4, and the tail "c" gives "a+b+c".
            while (memberIndex >= 0)
            {
                sb.Append(source, copied, memberIndex - copied);
                sb.Append(newValue);
                copied = memberIndex + oldValue.Length;
                // The search resumes after the end of the match, so matches never overlap:
                // replacing "aa" in "aaa" finds only index 0.
                memberIndex = source.IndexOf(oldValue, copied, comparison);
            }
            sb.Append(source, copied, source.Length - copied);
            return sb.ToString();
        }

        public static Task<string> ReadStringAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            // The token is checked once, before the read starts, and is not passed on to
            // ReadAsStringAsync.
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStringAsync();
        }
    }

    /// <summary>
    /// Cross-cutting helpers: Latin-1 encoding, clamps, SHA-256 digest and hex output,
    /// RSA PKCS#1 v1.5 signature verification, text box cue banners, native library
    /// probing, guarded zip extraction and a fallback assembly resolver.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Win32 EM_SETCUEBANNER message number, sent to the edit control by AttachCueBanner.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;

        /// <summary>
        /// ISO-8859-1 is an exact byte-for-byte mapping to U+0000..U+00FF.
        /// </summary>
        public static System.Text.Encoding GetLatin1Encoding()
        {
            // 28591 is the Windows code page identifier for ISO-8859-1.
            return System.Text.Encoding.GetEncoding(28591);
        }

        /// <summary>
        /// In every overload the lower bound is tested first, so when min exceeds max any value
        /// below min gives min: min 10, max 5, value 7 returns 10. For double and float, NaN fails
        /// both comparisons and is returned unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float  Clamp(float  value, float  min, float  max) => value < min ? min : value > max ? max : value;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int    Clamp(int    value, int    min, int    max) => value < min ? min : value > max ? max : value;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static short  Clamp(short  value, short  min, short  max) => value < min ? min : value > max ? max : value;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long   Clamp(long   value, long   min, long   max) => value < min ? min : value > max ? max : value;

        /// <summary>
        /// Computes the SHA-256 digest of <paramref name="data"/>.
        /// </summary>
        public static byte[] ComputeSha256(byte[] data)
        {
            using var sha = global::System.Security.Cryptography.SHA256.Create();
            return sha.ComputeHash(data);
        }

        public static string ToHexString(byte[] data, int offset, int count)
        {
            // The output is exactly twice count characters long, so a count of 0 gives an empty
            // string.
            char[] chars = new char[count * 2];
            for (int i = 0; i < count; i++)
            {
                byte value = data[offset + i];
                // value >> 4 selects the high nibble and value & 0xF the low one, so the
                // ResourceStrings.ZM table is indexed only in 0..15; byte 0xA7 reads positions 10
                // and then 7.
                chars[i * 2] = global::Resources.ResourceStrings.ZM()[value >> 4];
                chars[i * 2 + 1] = global::Resources.ResourceStrings.ZM()[value & 0xF];
            }
            return new string(chars);
        }

        /// <summary>
        /// Verifies an RSASSA-PKCS1-v1_5 signature produced with SHA-256 over
        /// <paramref name="data"/> using a PEM public key. Failure modes
        /// (malformed PEM, bad base64, unsupported algorithms) all return false
        /// rather than throwing.
        /// </summary>
        public static bool VerifySignature(string publicKeyPem, byte[] data, byte[] signature)
        {
            // The outer catch turns parse errors and exceptions from both verifiers into false.
            try
            {
                var parameters = ParsePublicKey(publicKeyPem);
                // RSACng is tried first. A false result from it is returned as is; only an
                // exception falls through to RSACryptoServiceProvider with the same parameters.
                try
                {
                    using var rsa = new global::System.Security.Cryptography.RSACng();
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(data, signature, global::System.Security.Cryptography.HashAlgorithmName.SHA256, global::System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
                catch
                {
                    using var tmp = new global::System.Security.Cryptography.RSACryptoServiceProvider();
                    tmp.ImportParameters(parameters);
                    // The fallback names its hash by the OID that CryptoConfig maps from
                    // ResourceStrings.Zm; the object cast selects the VerifyData(byte[], object,
                    // byte[]) overload.
                    return tmp.VerifyData(data, (object)global::System.Security.Cryptography.CryptoConfig.MapNameToOID(global::Resources.ResourceStrings.Zm()), signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses an X.509 "BEGIN PUBLIC KEY" PEM string and returns the raw
        /// RSA parameters. Throws if the PEM is malformed or the format isn't
        /// SubjectPublicKeyInfo / PKCS#1 RSA.
        /// </summary>
        private static global::System.Security.Cryptography.RSAParameters ParsePublicKey(string pem)
        {
            var builder = new global::System.Text.StringBuilder();
            // Lines are split on CR and LF and trimmed, and those starting with the
            // ResourceStrings.ZN prefix are dropped; the remaining lines are joined into one
            // base64 string.
            foreach (var rawLine in pem.Split(new[] { '\r', '\n' }, global::System.StringSplitOptions.RemoveEmptyEntries))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith(global::Resources.ResourceStrings.ZN(), global::System.StringComparison.Ordinal))
                    builder.Append(line);
            }

            // Bad base64 makes FromBase64String throw FormatException, which VerifySignature
            // catches.
            byte[] der = global::System.Convert.FromBase64String(builder.ToString());
            // offset walks the DER bytes: each tag check reads and advances one byte, and
            // ReadDerLength advances past the length octets.
            int offset = 0;

            // SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING { RSAPublicKey } }
            if (der[offset++] != 0x30) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.Zn());
            ReadDerLength(der, ref offset);
            if (der[offset++] != 0x30) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.ZO());
            // The AlgorithmIdentifier is skipped by its length, without reading the algorithm OID
            // inside it.
            int algorithmLength = ReadDerLength(der, ref offset);
            offset += algorithmLength;
            if (der[offset++] != 0x03) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.Zo());
            ReadDerLength(der, ref offset);
            // The first content byte of a BIT STRING is its unused-bits count, which must be 0
            // here.
            if (der[offset++] != 0x00) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.ZP());
            if (der[offset++] != 0x30) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.Zp());
            ReadDerLength(der, ref offset);
            if (der[offset++] != 0x02) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.ZQ());
            int modulusLength = ReadDerLength(der, ref offset);
            // DER INTEGERs are signed, so a positive value whose top bit is set carries a leading
            // 0x00. It is dropped because RSAParameters takes unsigned big-endian bytes: a
            // 257-byte field becomes the 256-byte modulus of a 2048-bit key.
            if (modulusLength > 1 && der[offset] == 0x00) { offset++; modulusLength--; }
            byte[] modulus = new byte[modulusLength];
            global::System.Buffer.BlockCopy(der, offset, modulus, 0, modulusLength);
            offset += modulusLength;

            if (der[offset++] != 0x02) throw new global::System.Security.Cryptography.CryptographicException(global::Resources.ResourceStrings.Zq());
            int exponentLength = ReadDerLength(der, ref offset);
            // The exponent is trimmed the same way; a one-byte exponent keeps its byte even when
            // that byte is 0x00.
            if (exponentLength > 1 && der[offset] == 0x00) { offset++; exponentLength--; }
            byte[] exponent = new byte[exponentLength];
            global::System.Buffer.BlockCopy(der, offset, exponent, 0, exponentLength);

            // Only Modulus and Exponent are set, which is all that a public-key import needs.
            return new global::System.Security.Cryptography.RSAParameters { Modulus = modulus, Exponent = exponent };
        }

        /// <summary>
        /// ASN.1 DER length decoder (short and long form) that advances
        /// <paramref name="offset"/> past the length octet(s).
        /// </summary>
        internal static int ReadDerLength(byte[] data, ref int offset)
        {
            int first = data[offset++];
            // Short form: a first byte below 0x80 is the length itself, so 0x45 gives 69.
            if (first < 0x80) return first;
            // Long form: the low seven bits count the big-endian length bytes that follow, so 0x82
            // 0x01 0x0F reads two bytes and gives 0x010F = 271.
            int byteCount = first & 0x7f;
            int length = 0;
            for (int i = 0; i < byteCount; i++)
                length = (length << 8) | data[offset++];
            return length;
        }

        /// <summary>
        /// The string lParam is marshalled as a pointer to a UTF-16 buffer for the duration of the
        /// call, which EM_SETCUEBANNER expects.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern global::System.IntPtr SendMessage(
            global::System.IntPtr hWnd, int Msg, global::System.IntPtr wParam, string lParam);

        /// <summary>
        /// Sets hint text on an empty text box and applies it again whenever the native handle is
        /// created, because the message affects only the current window.
        /// </summary>
        public static void AttachCueBanner(global::System.Windows.Forms.TextBox textBox, string cueText)
        {
            if (textBox == null) return;

            void SetCueBanner()
            {
                // Exceptions from sending the message are ignored, so a failed cue never
                // interrupts the caller.
                try
                {
                    // IsHandleCreated is checked first because reading Handle would force the
                    // window to be created. wParam 1 keeps the cue visible while the box has
                    // focus.
                    if (!textBox.IsDisposed && textBox.IsHandleCreated)
                        SendMessage(textBox.Handle, EmSetCueBanner, (global::System.IntPtr)1, cueText ?? global::Resources.ResourceStrings.C());
                }
                catch
                {
                }
            }

            // The cue is applied now if the window exists and is also hooked to HandleCreated, so
            // a later or recreated handle gets it too; the handler is never removed, so repeated
            // calls add more handlers.
            if (textBox.IsHandleCreated)
            {
                SetCueBanner();
            }
            textBox.HandleCreated += delegate { SetCueBanner(); };
        }

        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern global::System.IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// The module handle is not kept or passed to FreeLibrary, so a successful probe leaves the
        /// library loaded in the process.
        /// </summary>
        public static bool TryLoadLibrary(string fileName)
        {
            try
            {
                return LoadLibrary(fileName) != global::System.IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replacement for <c>System.IO.Compression.ZipFile.ExtractToDirectory(zip, dest)</c>
        /// that skips entries whose normalized full name escapes <paramref name="destinationDirectory"/>.
        /// </summary>
        public static void ExtractArchive(string archivePath, string destinationDirectory)
        {
            global::System.IO.Directory.CreateDirectory(destinationDirectory);
            var root = global::System.IO.Path.GetFullPath(destinationDirectory);
            // A trailing separator is appended so that the prefix test below cannot match a
            // sibling folder such as C:\out2 when the root is C:\out.
            if (!root.EndsWith(global::System.IO.Path.DirectorySeparatorChar.ToString(), global::System.StringComparison.Ordinal))
                root += global::System.IO.Path.DirectorySeparatorChar;
            using var archive = global::System.IO.Compression.ZipFile.OpenRead(archivePath);
            foreach (var entry in archive.Entries)
            {
                // Combine followed by GetFullPath resolves ".." segments, so an entry such as
                // ../x.txt ends up outside root and is skipped rather than written.
                var targetPath = global::System.IO.Path.GetFullPath(global::System.IO.Path.Combine(root, entry.FullName));
                if (!targetPath.StartsWith(root, global::System.StringComparison.OrdinalIgnoreCase)) continue;
                // An entry with an empty Name is a directory entry whose FullName ends in a slash,
                // so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    global::System.IO.Directory.CreateDirectory(targetPath);
                    continue;
                }
                var targetDirectory = global::System.IO.Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDirectory)) global::System.IO.Directory.CreateDirectory(targetDirectory);
                // Passing true overwrites any existing file at the target path.
                global::System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, targetPath, true);
            }
        }

        /// <summary>
        /// Set to 1 by the first InitializeResolver call through Interlocked.Exchange and never
        /// reset.
        /// </summary>
        private static int initialized;
        /// <summary>
        /// Directory searched by ResolveAssembly; it stays null until InitializeResolver runs, or
        /// if reading the assembly location throws.
        /// </summary>
        private static string? assemblyDirectory;

        /// <summary>
        /// Idempotent one-time setup: widens <c>ServicePointManager.SecurityProtocol</c>
        /// to include TLS 1.1 and 1.2, caches this assembly's directory and installs a
        /// fallback <c>AssemblyResolve</c> handler. <c>Interlocked.Exchange</c> guards
        /// the once-only path.
        /// </summary>
        public static void InitializeResolver()
        {
            if (global::System.Threading.Interlocked.Exchange(ref initialized, 1) != 0) return;
            try
            {
                // |= keeps the protocols already enabled and adds the two; a failure here is
                // ignored and does not stop the resolver setup below.
                global::System.Net.ServicePointManager.SecurityProtocol |=
                    global::System.Net.SecurityProtocolType.Tls11 |
                    global::System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                assemblyDirectory = global::System.IO.Path.GetDirectoryName(
                    typeof(Utilities).Assembly.Location);
                global::System.AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            }
            catch { }
        }

        /// <summary>
        /// Fallback assembly resolver: looks for the requested assembly in this
        /// assembly's own directory.
        /// </summary>
        private static global::System.Reflection.Assembly? ResolveAssembly(object? sender, global::System.ResolveEventArgs args)
        {
            try
            {
                if (string.IsNullOrEmpty(assemblyDirectory)) return null;
                var name = new global::System.Reflection.AssemblyName(args.Name).Name ?? global::Resources.ResourceStrings.C();
                if (string.IsNullOrEmpty(name)) return null;
                // Names ending with ResourceStrings.ZR are declined, which leaves them to other
                // handlers or to the runtime.
                if (name.EndsWith(global::Resources.ResourceStrings.ZR(), global::System.StringComparison.OrdinalIgnoreCase))
                    return null;
                // The file looked for is the simple name plus ResourceStrings.Zr inside
                // assemblyDirectory. A missing file or any load error yields null, so the runtime
                // reports its usual load failure.
                var path = global::System.IO.Path.Combine(assemblyDirectory, name + global::Resources.ResourceStrings.Zr());
                if (global::System.IO.File.Exists(path))
                    return global::System.Reflection.Assembly.LoadFrom(path);
            }
            catch { }
            return null;
        }
    }
}
