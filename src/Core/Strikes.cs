using System;
using System.IO;
using Microsoft.Win32;

namespace MuLauncher.Core
{
    /// <summary>
    /// Счётчик нарушений античита.
    ///
    /// Где хранить: реестр HKCU плюс запасной файл. Файл в папке данных лаунчера
    /// удаляется вместе с папкой, реестр переживает удаление и папки данных, и
    /// папки лаунчера. Берётся большее из двух значений. Значение подписано
    /// HMAC с привязкой к HWID.
    /// </summary>
    public static class Strikes
    {
        const string RegPath = @"SOFTWARE\Webzen\Mu2\Launch";
        const string RegCount = "Strikes";
        const string RegSign = "StrikesSign";   // HMAC счётчика
        const string FileName = "ac.dat";

        /// <summary>
        /// Подписи нет: число записано без ключа. При ключе такое число для
        /// счётчика нарушений считается подделкой (см. Verify).
        /// </summary>
        static bool Unsigned(byte[] sign)
        {
            return sign == null || sign.Length == 0;
        }

        public static int Get(Config cfg)
        {
            bool legacyReg, legacyFile;
            int fromReg = ReadRegistry(cfg, out legacyReg);
            int fromFile = ReadFile(cfg, out legacyFile);
            // The larger value wins, so deleting or zeroing either store alone does not lower the
            // count. For example, registry 3 (valid) and a missing file give 3.
            int best = Math.Max(fromReg, fromFile);
            // Счётчик без подписи засчитан как подделка и переподписывается под
            // текущим ключом таким, каким прочитан.
            if (best > 0 && (legacyReg || legacyFile))
            {
                Log.Info("strike counter was stored without a signature - counted as tampering, signing it as read");
                // This rewrites both stores with a signature under the current key, so the next
                // Get no longer sees them as legacy.
                Write(cfg, best);
            }
            return best;
        }

        /// <summary>Засчитать одно нарушение, вернуть новое значение.</summary>
        public static int Add(Config cfg, string reason)
        {
            // Get may itself rewrite both stores before the increment is written.
            int n = Get(cfg) + 1;
            Write(cfg, n);
            Log.Warn("нарушение " + n + ": " + reason);
            return n;
        }

        /// <summary>Сбросить (после разблокировки кодом поддержки).</summary>
        internal static void Reset(Config cfg)
        {
            Write(cfg, 0);
            Log.Info("счётчик нарушений сброшен");
        }

        // --- Номер разблокировки ---
        //
        // Число разблокировок, принятых по коду на этом компьютере. Код поддержки
        // подписывается под это число, поэтому один и тот же код не срабатывает
        // дважды. Хранится так же, как счётчик нарушений: реестр и запасной файл,
        // с HMAC-подписью.

        const string RegUnlocks = "Unlocks";
        const string RegUnlocksSign = "UnlocksSign";
        const string UnlocksFileName = "ac-unlock.dat";

        /// <summary>Сколько кодов разблокировки уже принято на этом компьютере.</summary>
        public static int UnlockNumber(Config cfg)
        {
            bool legacyReg = false, legacyFile = false;
            int reg = 0, file = 0;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    object o = key == null ? null : key.GetValue(RegUnlocks);
                    if (o != null) reg = VerifyUnlocks(cfg, Convert.ToInt32(o,
                        System.Globalization.CultureInfo.InvariantCulture),
                        key.GetValue(RegUnlocksSign) as byte[], out legacyReg);
                }
            }
            catch { }
            try
            {
                string path = Path.Combine(cfg.DataDir, UnlocksFileName);
                if (File.Exists(path))
                {
                    string[] p = File.ReadAllText(path).Split('|');
                    int n;
                    if (p.Length >= 2 && int.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out n))
                    {
                        byte[] s = null;
                        try { s = Convert.FromBase64String(p[1]); } catch { }
                        file = VerifyUnlocks(cfg, n, s, out legacyFile);
                    }
                }
            }
            catch { }
            int best = Math.Max(reg, file);
            // Номер без подписи переподписывается как есть, чтобы уже принятый
            // код не сработал повторно.
            if (best > 0 && (legacyReg || legacyFile))
            {
                Log.Info("unlock number was stored without a signature (no key file before 1.4.10) - signing it as it stands, so an already-used code cannot work twice");
                // Re-signing as is keeps the number from dropping back, so the already accepted
                // code stays rejected.
                SetUnlockNumber(cfg, best);
            }
            return best;
        }

        /// <summary>Записать номер разблокировки.</summary>
        internal static void SetUnlockNumber(Config cfg, int n)
        {
            byte[] sign = SignText(cfg, "unlock|" + n.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key != null)
                    {
                        key.SetValue(RegUnlocks, n, RegistryValueKind.DWord);
                        if (sign != null) key.SetValue(RegUnlocksSign, sign, RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("номер разблокировки (реестр): " + ex.Message); }
            try
            {
                string data = n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    (sign != null ? Convert.ToBase64String(sign) : "");
                File.WriteAllText(Path.Combine(cfg.DataDir, UnlocksFileName), data,
                    System.Text.Encoding.ASCII);
            }
            catch (Exception ex) { Log.Warn("номер разблокировки (файл): " + ex.Message); }
        }

        static int VerifyUnlocks(Config cfg, int n, byte[] sign, out bool legacy)
        {
            legacy = false;
            if (n <= 0) return 0;
            byte[] expected = SignText(cfg, "unlock|" + n.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            if (expected == null) return n;   // ключ не достался — доверяем числу
            if (Unsigned(sign)) { legacy = true; return n; }
            // Unlike Verify, a bad signature here gives 0, not 1. That store is then ignored and
            // the other one decides.
            if (sign.Length != expected.Length) return 0;
            for (int i = 0; i < sign.Length; i++)
                if (sign[i] != expected[i]) return 0;
            return n;
        }

        static void Write(Config cfg, int count)
        {
            byte[] sign = Sign(cfg, count);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key != null)
                    {
                        key.SetValue(RegCount, count, RegistryValueKind.DWord);
                        if (sign != null) key.SetValue(RegSign, sign, RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("счётчик нарушений (реестр): " + ex.Message); }
            try
            {
                // File format is "N|base64 signature". The part after "|" is empty when there is
                // no key.
                string state = count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    (sign != null ? Convert.ToBase64String(sign) : "");
                File.WriteAllText(Path.Combine(cfg.DataDir, FileName), state,
                    System.Text.Encoding.ASCII);
            }
            catch (Exception ex) { Log.Warn("счётчик нарушений (файл): " + ex.Message); }
        }

        static int ReadRegistry(Config cfg, out bool legacy)
        {
            legacy = false;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key == null) return 0;
                    object v = key.GetValue(RegCount);
                    if (v == null) return 0;
                    // A value that is not an integer throws here and reads as 0.
                    int count = Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
                    return Verify(cfg, count, key.GetValue(RegSign) as byte[], out legacy);
                }
            }
            catch { return 0; }
        }

        static int ReadFile(Config cfg, out bool legacy)
        {
            legacy = false;
            try
            {
                string path = Path.Combine(cfg.DataDir, FileName);
                if (!File.Exists(path)) return 0;
                string[] p = File.ReadAllText(path).Split('|');
                int count;
                if (p.Length < 2 || !int.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out count))
                    return Tampered();
                byte[] sign = null;
                // An empty part after "|" decodes to an empty array, which Unsigned treats as
                // legacy. Unreadable base64 leaves sign null, which is also treated as legacy.
                try { sign = Convert.FromBase64String(p[1]); } catch { }
                return Verify(cfg, count, sign, out legacy);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Сверка подписи. Без ключа ничего не проверить — число принимается
        /// как есть. С ключом неверная подпись — подделка: отдаём хотя бы
        /// единицу, чтобы счётчик не обнулялся правкой файла.
        /// </summary>
        static int Verify(Config cfg, int count, byte[] sign, out bool legacy)
        {
            legacy = false;
            // Zero or negative counts return 0 before any signature check. A stored "0|" therefore
            // reads as 0 whatever its signature.
            if (count <= 0) return 0;
            byte[] expected = Sign(cfg, count);
            // With no key from LauncherKeyStore, nothing can be checked, and the stored number is
            // used as is.
            if (expected == null) return count;   // ключ не достался — доверяем числу
            // An unsigned number under a key is as forged as a wrong signature, so a count lowered by
            // hand with the signature dropped is not believed.
            if (Unsigned(sign)) { legacy = true; return Tampered(); }   // записано без подписи — см. Unsigned
            // With a key, a bad signature gives 1 instead of 0. For example, file "7|xxxx" with a
            // wrong signature reads as 1, and a valid registry value of 3 still wins through Max.
            if (sign.Length != expected.Length) return Tampered();
            for (int i = 0; i < sign.Length; i++)
                if (sign[i] != expected[i]) return Tampered();
            return count;
        }

        static int Tampered()
        {
            Log.Warn("счётчик нарушений подделан — засчитано как нарушение");
            return 1;
        }

        /// <summary>
        /// Подпись счётчика с привязкой к HWID: число, перенесённое с другого
        /// компьютера, не сойдётся с подписью.
        /// </summary>
        static byte[] Sign(Config cfg, int count)
        {
            return SignText(cfg, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>HMAC текста под текущим ключом лаунчера, с привязкой к HWID; null — ключа нет.</summary>
        static byte[] SignText(Config cfg, string text)
        {
            try
            {
                byte[] key = LauncherKeyStore.Get(cfg);
                if (key == null) return null;
                // The HWID is appended, so a signature made on another computer does not match.
                // The counter signs "N" and the unlock number signs "unlock|N", so one signature
                // cannot stand in for the other at the same N.
                byte[] data = System.Text.Encoding.ASCII.GetBytes(text + "|" + Hwid.Get());
                using (var mac = new System.Security.Cryptography.HMACSHA256(key))
                    return mac.ComputeHash(data);
            }
            catch { return null; }
        }
    }
}
