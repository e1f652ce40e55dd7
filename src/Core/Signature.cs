/*
 * Answers whether a file carries a trusted Windows signature and who signed it. Check first looks
 * in a per-path cache keyed on the file's last write time. On a miss it asks WinVerifyTrust about
 * an embedded signature and, on success, takes the publisher from the signing certificate.
 * Otherwise it looks the file's hash up in the system catalog database, first with a SHA-256 admin
 * context and then with the default one. Each result, a negative one included, goes back into the
 * cache under a lock, so later checks of an unchanged file skip the native calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MuLauncher.Core
{
    /// <summary>
    /// Проверка цифровой подписи файла Windows-проверкой доверия (WinTrust).
    /// Если у самого файла подписи нет, ищется подпись в каталоге системы.
    /// </summary>
    public static class Signature
    {
        // --- WinTrust ---

        const uint WTD_UI_NONE = 2;                 // без окон
        /// <summary>
        /// No revocation checking is requested, so a certificate is judged without consulting
        /// revocation lists.
        /// </summary>
        const uint WTD_REVOKE_NONE = 0;             // списки отзыва не тронуты
        const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// VERIFY leaves provider state in hWVTStateData and CLOSE frees it. WinTrustValid issues
        /// both calls, in that order, on the same data block.
        /// </summary>
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;

        // --- CreateFile ---

        const uint GENERIC_READ = 0x80000000;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint OPEN_EXISTING = 0x00000003;

        /// <summary>
        /// The Guid is marshalled as a pointer to the action identifier, which is the form the
        /// native function takes.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr pData);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext(ref IntPtr hCatAdmin, IntPtr pgSubsystem, uint dwFlags);

        /// <summary>
        /// This variant takes a hash algorithm name, which lets CatalogSignedAlg ask for a SHA-256
        /// context. The plain variant uses the default algorithm.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext2(ref IntPtr hCatAdmin, IntPtr pgSubsystem,
            string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        static readonly Dictionary<string, Cached> _cache =
            new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);

        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Stamp is the file's UTC last write time at the moment of the check. A cached entry
        /// counts only while the file still reports that same time.
        /// </summary>
        struct Cached
        {
            public bool Signed;
            public string Publisher;
            public DateTime Stamp;
        }

        /// <summary>
        /// Подписан ли файл и чьим сертификатом.
        /// Результат кэшируется по пути и времени записи: перезаписанный файл
        /// проверяется заново.
        /// </summary>
        public static bool Check(string path, out string publisher)
        {
            publisher = "";
            if (string.IsNullOrEmpty(path)) return false;

            // If the write time can't be read, the entry is cached under DateTime.MinValue and
            // matches again only while reading it keeps failing.
            DateTime stamp = DateTime.MinValue;
            try { stamp = File.GetLastWriteTimeUtc(path); } catch { }

            // The lock covers only the lookup and the store, so slow native calls don't block
            // other callers. Two concurrent checks of one path may both verify, and the later
            // store wins.
            lock (_cache)
            {
                Cached c;
                if (_cache.TryGetValue(path, out c) && c.Stamp == stamp)
                {
                    publisher = c.Publisher;
                    return c.Signed;
                }
            }

            bool signed = false;
            string pub = "";
            try
            {
                signed = WinTrustValid(path);
                if (signed)
                {
                    try
                    {
                        // If reading the signer certificate throws, the file still counts as
                        // signed, with an empty publisher.
                        X509Certificate2 cert = new X509Certificate2(
                            X509Certificate.CreateFromSignedFile(path));
                        // SimpleName gives the certificate's short name. When that is empty, the
                        // full Subject string is used instead.
                        pub = cert.GetNameInfo(X509NameType.SimpleName, false);
                        if (string.IsNullOrEmpty(pub)) pub = cert.Subject;
                    }
                    catch { }
                }
                else if (CatalogSigned(path))
                {
                    // Подпись не в самом файле, а в каталоге системы.
                    signed = true;
                    // A catalog match yields this fixed label, because no certificate is read from
                    // the catalog.
                    pub = "Microsoft (catalog)";
                }
            }
            catch (Exception ex) { Log.Warn("подпись " + path + ": " + ex.Message); }

            // Negative results are cached as well, so an unsigned file isn't checked again until
            // its write time changes. An exception during verification stores signed = false with
            // an empty publisher.
            lock (_cache) _cache[path] = new Cached { Signed = signed, Publisher = pub, Stamp = stamp };

            publisher = pub;
            return signed;
        }

        /// <summary>
        /// Есть ли файлу подпись в каталоге системы: сначала по SHA-256,
        /// затем по алгоритму по умолчанию.
        /// </summary>
        static bool CatalogSigned(string path)
        {
            // The || operator short-circuits, so the default-algorithm lookup runs only when the
            // SHA-256 lookup finds no catalog.
            return CatalogSignedAlg(path, "SHA256") || CatalogSignedAlg(path, null);
        }

        /// <summary>
        /// algorithm = null — контекст через CryptCATAdminAcquireContext,
        /// с алгоритмом — через CryptCATAdminAcquireContext2.
        /// </summary>
        static bool CatalogSignedAlg(string path, string algorithm)
        {
            // The file is opened for reading and shares only reading with others, so the open
            // fails while another handle holds the file with write access.
            IntPtr h = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // The handle is tested before the try block, so a failed open returns without reaching
            // the finally that closes it.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return false;

            IntPtr ctx = IntPtr.Zero;
            try
            {
                if (algorithm != null)
                {
                    if (!CryptCATAdminAcquireContext2(ref ctx, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) return false;
                }
                else if (!CryptCATAdminAcquireContext(ref ctx, IntPtr.Zero, 0)) return false;

                uint size = 0;
                // Первый вызов только узнаёт размер хэша.
                CryptCATAdminCalcHashFromFileHandle2(ctx, h, ref size, null, 0);
                // A size still zero means the sizing call failed outright, and there is nothing to
                // hash into.
                if (size == 0) return false;

                byte[] hash = new byte[size];
                if (!CryptCATAdminCalcHashFromFileHandle2(ctx, h, ref size, hash, 0)) return false;

                IntPtr prev = IntPtr.Zero;
                // prev starts at zero, so the call returns the first catalog that contains the
                // hash. Any match is enough to count the file as signed.
                IntPtr cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, size, 0, ref prev);
                if (cat == IntPtr.Zero) return false;
                // The catalog context is released at once, because only the fact of a match is
                // used.
                CryptCATAdminReleaseCatalogContext(ctx, cat, 0);
                return true;
            }
            catch { return false; }
            finally
            {
                // ctx is released only if an acquire call set it. The file handle is closed on
                // every path that got past the open, exceptions included.
                if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0);
                CloseHandle(h);
            }
        }

        /// <summary>
        /// The layout has to match the native WINTRUST_FILE_INFO, because the struct is copied byte
        /// for byte into unmanaged memory. cbStruct carries its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Fields that WinTrustValid leaves unset stay zero: no policy callback, no SIP data and no
        /// state handle before the verify call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;              // WINTRUST_FILE_INFO
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;          // WTD_CACHE_ONLY_URL_RETRIEVAL
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000; // не ходить в сеть: только кэш КРЛ

        static bool WinTrustValid(string path)
        {
            // hFile is zero, so WinVerifyTrust opens the file by its path.
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
            // pFile is allocated before the try block and is always freed in finally. pData is
            // freed only once it has been allocated.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                // A zero window handle together with WTD_UI_NONE keeps the check free of windows.
                // r is saved before the close call, so the close call's result doesn't replace it.
                int r = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

                // Закрыть состояние проверки обязательно.
                var close = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                // The block is read back first, so the state handle that the verify call wrote
                // into hWVTStateData is passed on to the close call.
                close.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(close, pData, false);
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

                // 0 — доверенно; любой другой ответ — подписи нет или нечем
                // её подтвердить.
                return r == 0;
            }
            finally
            {
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
