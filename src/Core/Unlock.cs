using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MuLauncher.Core
{
    /// <summary>
    /// Разблокировка лаунчера подписанным кодом поддержки.
    ///
    /// Код привязан к HWID компьютера и подписан закрытым ключом на стороне
    /// поддержки; у лаунчера только открытый ключ.
    /// Формат кода: {yyyyMMdd}.{подпись} — дата истечения по UTC.
    /// Подпись — под строкой GALVIVAN-UNLOCK|{HWID}|{N}|{expires}, где N — текущий
    /// номер разблокировки компьютера. После принятия кода номер растёт, и тот
    /// же код больше не подходит.
    /// </summary>
    public static class Unlock
    {
        /// <summary>
        /// Код, который видит и переписывает игрок: HWID-N, где N — текущий
        /// номер разблокировки на этом компьютере.
        /// </summary>
        public static string RequestCode(Config cfg)
        {
            // The player passes on both values, and the code must be signed under exactly this
            // number.
            return Hwid.Get() + "-" + Strikes.UnlockNumber(cfg).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public enum Result { Ok, Invalid, Expired, NoKey }

        public static Result TryApply(Config cfg, string code)
        {
            if (string.IsNullOrWhiteSpace(cfg.PublicKey)) return Result.NoKey;

            // Пробелы во вставленном коде мешают разбору.
            var sb = new StringBuilder();
            foreach (char c in code ?? "") if (!char.IsWhiteSpace(c)) sb.Append(c);
            string code2 = sb.ToString();
            int dot = code2.IndexOf('.');
            // The expiry must be exactly 8 characters before the first dot. Whitespace is removed
            // first, so pasted line breaks do not matter.
            if (dot != 8) return Result.Invalid;
            string exp = code2.Substring(0, 8);
            DateTime expires;
            if (!DateTime.TryParseExact(exp, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out expires))
                return Result.Invalid;

            // Код должен быть подписан под текущим номером разблокировки.
            int unlock = Strikes.UnlockNumber(cfg);
            // The signature is checked before the date, so a forged code reports Invalid, not
            // Expired.
            if (!Manifest.VerifySignature(Payload(Hwid.Get(), unlock, exp), code2.Substring(dot + 1), cfg.PublicKey))
                return Result.Invalid;
            // The code is accepted through the whole expiry day in UTC and fails from the next UTC
            // day.
            if (DateTime.UtcNow.Date > expires.Date) return Result.Expired;

            // The number is raised before the reset, so the same code cannot be applied again even
            // if the reset write fails.
            Strikes.SetUnlockNumber(cfg, unlock + 1);
            Strikes.Reset(cfg);
            Log.Info("блокировка снята кодом поддержки (разблокировка №" + (unlock + 1) + ")");
            CheatReport.Send(cfg, "блокировка снята кодом поддержки", 0, false);
            return Result.Ok;
        }

        // Строка, под которой поддержка подписывает код.
        static string Payload(string hwid, int number, string expires)
        {
            // The HWID is uppercased, so its case on this computer does not change the signed
            // text.
            return "GALVIVAN-UNLOCK|" + hwid.ToUpperInvariant() + "|" +
                number.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + expires;
        }
    }
}
