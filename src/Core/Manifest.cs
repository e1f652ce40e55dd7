/*
 * Holds a signed update manifest parsed from JSON: the client files to download or check, files to
 * delete, an optional launcher build, and process lists. Parse maps the JSON through the Json
 * helpers and rejects input that is not an object, has no files list, or has a file without a
 * path. The static helpers build download addresses, compare version strings, vet relative paths
 * and check the RSA signature of the manifest text. ManifestFile and CheckFile are the entries it
 * produces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// Подписанный манифест обновления (manifest.&lt;patch id&gt;.json). Поля JSON:
    /// version, baseUrl, mirrors[], files[{path,size,sha256,optional,packed,packedSize,packedSha256}],
    /// delete[], launcher{url,version,sha256,size}, forceSelfUpdate, check[{path,size,sha256}],
    /// verify[...], verifyUrl, verifySha256, blockProcesses[], warnProcesses[], blockExact[], warnExact[].
    /// </summary>
    public class Manifest
    {
        public string Version = "";
        public string BaseUrl = "";
        /// <summary>Папки зеркал с манифестом; PatchHome запоминает их для следующего запуска.</summary>
        public List<string> Mirrors = new List<string>();
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Delete = new List<string>();
        public LauncherEntry Launcher;
        public bool ForceSelfUpdate;
        public List<CheckFile> Check = new List<CheckFile>();
        public List<CheckFile> Verify = new List<CheckFile>();
        public string VerifyUrl = "";
        public string VerifySha256 = "";
        public List<string> BlockProcesses = new List<string>();
        public List<string> WarnProcesses = new List<string>();
        public List<string> BlockExact = new List<string>();
        public List<string> WarnExact = new List<string>();

        /// <summary>Сборка лаунчера для самообновления.</summary>
        public class LauncherEntry
        {
            public string Url = "";
            public string Version = "";
            public string Sha256 = "";
            public long Size;
        }

        /// <summary>Разбор JSON; бросает исключение, если это не манифест.</summary>
        public static Manifest Parse(string json)
        {
            Dictionary<string, object> o = Json.ParseObject(json);
            // These three checks are the only rejections; other missing fields are not treated as
            // errors here.
            if (o == null) throw new FormatException("manifest: not a JSON object");
            object files = Json.Field(o, "files");
            if (files == null) throw new FormatException("manifest: no files list");
            var m = new Manifest
            {
                Version = Json.Str(Json.Field(o, "version")),
                BaseUrl = Json.Str(Json.Field(o, "baseUrl")),
                Mirrors = Strings(o, "mirrors"),
                Delete = Strings(o, "delete"),
                ForceSelfUpdate = Json.Bool(Json.Field(o, "forceSelfUpdate")),
                Check = Checks(o, "check"),
                Verify = Checks(o, "verify"),
                VerifyUrl = Json.Str(Json.Field(o, "verifyUrl")),
                VerifySha256 = Json.Str(Json.Field(o, "verifySha256")),
                BlockProcesses = Strings(o, "blockProcesses"),
                WarnProcesses = Strings(o, "warnProcesses"),
                BlockExact = Strings(o, "blockExact"),
                WarnExact = Strings(o, "warnExact"),
            };
            foreach (object f in Json.Arr(files))
            {
                string path = Json.Str(Json.Field(f, "path"));
                if (path.Length == 0) throw new FormatException("manifest: a file without a path");
                m.Files.Add(new ManifestFile
                {
                    Path = path,
                    Size = Json.Long(Json.Field(f, "size")),
                    Sha256 = Json.Str(Json.Field(f, "sha256")),
                    Optional = Json.Bool(Json.Field(f, "optional")),
                    Packed = Json.Str(Json.Field(f, "packed")).ToLowerInvariant(),
                    PackedSize = Json.Long(Json.Field(f, "packedSize")),
                    PackedSha256 = Json.Str(Json.Field(f, "packedSha256")),
                });
            }
            object l = Json.Field(o, "launcher");
            // The launcher entry is set only when launcher is a JSON object; otherwise Launcher
            // stays null and callers must test it.
            if (Json.Obj(l) != null)
                m.Launcher = new LauncherEntry
                {
                    Url = Json.Str(Json.Field(l, "url")),
                    Version = Json.Str(Json.Field(l, "version")),
                    Sha256 = Json.Str(Json.Field(l, "sha256")),
                    Size = Json.Long(Json.Field(l, "size")),
                };
            return m;
        }

        private static List<string> Strings(object o, string name)
        {
            // Empty strings are dropped from every string list.
            return Json.Arr(Json.Field(o, name)).Select(x => Json.Str(x)).Where(x => x.Length > 0).ToList();
        }

        private static List<CheckFile> Checks(object o, string name)
        {
            // Entries whose path fails IsSafeRelative are dropped silently, so check and verify
            // entries always have a relative path without root, drive or .. parts.
            return Json.Arr(Json.Field(o, name)).Select(x => new CheckFile
            {
                Path = Json.Str(Json.Field(x, "path")),
                Size = Json.Long(Json.Field(x, "size")),
                Sha256 = Json.Str(Json.Field(x, "sha256")),
            }).Where(x => IsSafeRelative(x.Path)).ToList();
        }

        /// <summary>Основной адрес файла: BaseUrl + его имя на сервере.</summary>
        public string UrlFor(ManifestFile f)
        {
            return CombineUrl(BaseUrl, f.DownloadName);
        }

        /// <summary>Склеивает адрес и относительное имя ровно одним «/»; части имени экранируются.</summary>
        public static string CombineUrl(string baseUrl, string name)
        {
            // Backslashes become slashes and leading slashes are removed. Each segment is escaped
            // on its own so the slashes survive: a base ending in files/ with the name data\my
            // map.bmd ends in files/data/my%20map.bmd.
            string rel = string.Join("/", (name ?? "").Replace('\\', '/').TrimStart('/').Split('/').Select(Uri.EscapeDataString));
            // Trailing slashes on the base are trimmed so that exactly one separator sits between
            // base and name.
            return (baseUrl ?? "").TrimEnd('/') + "/" + rel;
        }

        /// <summary>&gt;0, если a новее b; номера сравниваются по частям как числа.</summary>
        public static int CompareVersions(string a, string b)
        {
            string[] x = (a ?? "").Trim().Split('.'), y = (b ?? "").Trim().Split('.');
            // The shorter version is padded with zeros, so 1.2 and 1.2.0 are equal. 1.10 is newer
            // than 1.9 because parts compare as numbers, and a part that is not a number counts as
            // 0.
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? Part(x[i]) : 0, q = i < y.Length ? Part(y[i]) : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        private static int Part(string s)
        {
            int v;
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>Относительный путь внутри папки клиента: не пустой, без корня, диска и «..».</summary>
        public static bool IsSafeRelative(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = path.Replace('\\', '/');
            // A leading slash marks a rooted path and a colon a drive or stream, so both are
            // rejected.
            if (p.StartsWith("/") || p.IndexOf(':') >= 0) return false;
            // Splitting also catches a//b or a trailing slash as an empty segment, as well as .
            // and .. anywhere in the path.
            return p.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
        }

        /// <summary>RSA/SHA-256 (PKCS#1 v1.5) над UTF-8 текстом; ключ — &lt;RSAKeyValue&gt; XML.</summary>
        public static bool VerifySignature(string data, string signatureBase64, string publicKeyXml)
        {
            if (data == null || string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyXml)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // PersistKeyInCsp false keeps the imported public key from being stored in a
                    // key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // The signature covers the exact UTF-8 bytes of data, so the text has to match
                    // what was signed byte for byte. Any exception, such as bad base64 or bad key
                    // XML, is logged and counts as a failed check.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), CryptoConfig.MapNameToOID("SHA256"),
                                          Convert.FromBase64String(signatureBase64.Trim()));
                }
            }
            catch (Exception e) { Log.Warn("подпись не проверена: " + e.Message); return false; }
        }
    }

    /// <summary>Файл клиента из манифеста; Path — относительный, через «/».</summary>
    public class ManifestFile
    {
        public string Path = "";
        public long Size;
        public string Sha256 = "";
        public bool Optional;
        /// <summary>"gz", когда на сервере лежит сжатая копия.</summary>
        public string Packed = "";
        public long PackedSize;
        public string PackedSha256 = "";

        /// <summary>Имя под files/ на сервере: сжатая копия — с .gz.</summary>
        public string DownloadName { get { return Packed == "gz" ? Path + ".gz" : Path; } }
    }

    /// <summary>Файл, который должен лежать в папке клиента (списки check и verify).</summary>
    public class CheckFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
