/*
 * Exercises the updater against a TestServer. Publish signs a manifest with a per-run RSA key and
 * puts it with its signature beside it. FileEntry builds manifest entries whose sizes and SHA-256
 * hashes come from the bytes given, and Gz makes the packed form served at path plus .gz. The
 * tests follow the path FetchManifest, then Check to build a plan, then Apply, and then check the
 * static manifest rules for versions, paths, signatures and parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MuLauncher.Core;
using Xunit;

namespace Launcher.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// One 2048-bit key for the whole run; the config gets only its public half, and the tests
        /// sign with the private half.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

        static string Sha(byte[] b) { return Hashing.BytesSha256(b); }
        static byte[] Gz(byte[] b)
        {
            using (var ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray, so the compressed data is completely
                // written; ToArray still works on the closed MemoryStream.
                using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
                return ms.ToArray();
            }
        }
        static string FileEntry(string path, byte[] b, bool packed = false)
        {
            // With packed, the entry also carries the gz size and hash, which the updater checks
            // on the downloaded .gz.
            return "{\"path\":\"" + path + "\",\"size\":" + b.Length + ",\"sha256\":\"" + Sha(b) + "\"" +
                   (packed ? ",\"packed\":\"gz\",\"packedSize\":" + Gz(b).Length + ",\"packedSha256\":\"" + Sha(Gz(b)) + "\"" : "") + "}";
        }

        /// <summary>Publishes a manifest signed with the test's key (or badly signed) on the server.</summary>
        internal static Config Publish(TestServer srv, string json, bool goodSignature = true, string clientDir = null)
        {
            var cfg = Support.Config(clientDir);
            cfg.PublicKey = Key.ToXmlString(false);
            cfg.ManifestUrl = srv.Base + "manifest.win64.json";
            // Two download threads, so Apply runs more than one transfer at once.
            cfg.Threads = 2;
            srv.Put("manifest.win64.json", json);
            // A bad signature is made over the JSON plus one space, so it is a valid signature
            // over different bytes.
            byte[] sig = Key.SignData(Encoding.UTF8.GetBytes(goodSignature ? json : json + " "), CryptoConfig.MapNameToOID("SHA256"));
            srv.Put("manifest.win64.sig", Convert.ToBase64String(sig));
            return cfg;
        }

        [Fact]
        public void UpdaterTakesTheSignedManifestPlansWithTheHashCacheAndApplies()
        {
            byte[] keep = Encoding.UTF8.GetBytes("same"), changed = Encoding.UTF8.GetBytes("new text!"),
                   big = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("packed body ", 500)));
            using (var srv = new TestServer())
            {
                // keep.txt is already in place and is not downloaded. changed.txt has the same
                // 9-byte length as the old text, so only the hash tells them apart. The path that
                // climbs out of the client folder is dropped from the plan.
                string json = "{\"version\":\"7\",\"files\":[" + FileEntry("keep.txt", keep) + "," + FileEntry("changed.txt", changed) + "," +
                              FileEntry("new/big.bin", big, true) + "," + FileEntry("../outside.txt", keep) + "],\"delete\":[\"old/dir/stale.txt\"]}";
                var cfg = Publish(srv, json);
                srv.Files["files/changed.txt"] = changed;
                // The packed file is served only as .gz, so the updater has to fetch and unpack
                // the packed form.
                srv.Files["files/new/big.bin.gz"] = Gz(big);
                string c = cfg.ClientDir;
                string k = Path.Combine(c, "keep.txt");
                File.WriteAllBytes(k, keep);
                // This time is restored after the rewrite below, so size and time match what the
                // first Check cached.
                DateTime t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);   // whole seconds survive a reset on any file system
                File.SetLastWriteTimeUtc(k, t);
                File.WriteAllText(Path.Combine(c, "changed.txt"), "old text!");
                Directory.CreateDirectory(Path.Combine(c, "old", "dir"));
                File.WriteAllText(Path.Combine(c, "old", "dir", "stale.txt"), "x");

                var up = new Updater(cfg);
                Manifest m = up.FetchManifest(CancellationToken.None);
                // The base for downloads is the manifest's folder plus files/.
                Assert.Equal(srv.Base + "files/", m.BaseUrl);
                UpdatePlan plan = up.Check(m, false, CancellationToken.None);
                Assert.Equal(new[] { "changed.txt", "new/big.bin" }, plan.Download.Select(f => f.Path).ToArray());
                Assert.Equal(new[] { "old/dir/stale.txt" }, plan.Delete.ToArray());

                // The cache holds: a file changed behind the launcher's back with size and time kept is not re-hashed.
                File.WriteAllText(k, "SAME");
                File.SetLastWriteTimeUtc(k, t);
                // "SAME" is 4 bytes like "same", and the time is restored, so the cached hash is
                // trusted and keep.txt is still not planned: 2 downloads again.
                Assert.Equal(2, new Updater(cfg).Check(m, false, CancellationToken.None).Download.Count);

                up.Apply(plan, CancellationToken.None);
                Assert.Equal(changed, File.ReadAllBytes(Path.Combine(c, "changed.txt")));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(c, "new", "big.bin")));
                // Deleting the stale file also takes out the emptied old/dir and old folders.
                Assert.False(Directory.Exists(Path.Combine(c, "old")));
                // The climbing entry wrote nothing beside the client folder.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(c), "outside.txt")));
            }
        }

        [Fact]
        public void AManifestWhoseSignatureDoesNotMatchIsRefused()
        {
            using (var srv = new TestServer())
            {
                var cfg = Publish(srv, "{\"version\":\"1\",\"files\":[]}", goodSignature: false);
                var e = Assert.Throws<ManifestException>(() => new Updater(cfg).FetchManifest(CancellationToken.None));
                Assert.Equal(ManifestFailure.Signature, e.Reason);
                // A signature mismatch causes exactly one more fetch before the refusal.
                Assert.Equal(2, srv.Hits["manifest.win64.json"]);   // read as a publish in progress: asked again once
            }
        }

        [Fact]
        public void AFileWhoseHashDoesNotMatchIsRetriedOnceThenFailsTheRun()
        {
            byte[] good = Encoding.UTF8.GetBytes("good bytes");
            using (var srv = new TestServer())
            {
                var cfg = Publish(srv, "{\"files\":[" + FileEntry("a.dat", good) + "]}");
                // Same 10-byte length as the good bytes, so only the hash can reject them.
                srv.Put("files/a.dat", "evil bytes");
                var up = new Updater(cfg);
                var plan = up.Check(up.FetchManifest(CancellationToken.None), false, CancellationToken.None);
                Assert.Throws<IOException>(() => up.Apply(plan, CancellationToken.None));
                // Two fetches: the first attempt and the single retry.
                Assert.Equal(2, srv.Hits["files/a.dat"]);
                // The bad download never reaches its target path.
                Assert.False(File.Exists(Path.Combine(cfg.ClientDir, "a.dat")));
            }
        }

        [Fact]
        public void ManifestRulesVersionsPathsAndSignatures()
        {
            // Parts compare as numbers, so 10 is greater than 9. A version with fewer parts is
            // lower when it is a prefix, and trailing zeros are equal.
            Assert.True(Manifest.CompareVersions("1.4.10", "1.4.9") > 0);
            Assert.True(Manifest.CompareVersions("1.4", "1.4.1") < 0);
            Assert.Equal(0, Manifest.CompareVersions("2.0.0", "2"));
            Assert.True(Manifest.IsSafeRelative("Data/Bin/a.dll"));
            // Rejected: empty, rooted, drive-letter, climbing above the root, empty segment, and a
            // backslash parent.
            foreach (string bad in new[] { "", "/etc/passwd", "C:/x", "a/../../b", "a//b", "..\\x" })
                Assert.False(Manifest.IsSafeRelative(bad), bad);
            string text = "{\"files\":[]}";
            string sig = Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), CryptoConfig.MapNameToOID("SHA256")));
            Assert.True(Manifest.VerifySignature(text, sig, Key.ToXmlString(false)));
            // The same signature fails against the built-in public key.
            Assert.False(Manifest.VerifySignature(text, sig, Config.BuiltInPublicKey));
            foreach (string bad in new[] { "{\"version\":\"1\"}", "{", "{\"version\":\"1\",", "{\"version\":\"\\u12" })
                Assert.Throws<FormatException>(() => Manifest.Parse(bad));
        }
    }
}
