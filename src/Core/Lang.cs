/*
 * Holds the launcher's current UI language as a table from string keys to text templates. The
 * table is picked from two built-in ones and then patched from an optional per-language ini file.
 * Use selects the table and applies the overrides, CodeOf maps a display name to a language code,
 * and T looks keys up and fills {n} placeholders. The table is static and shared, so any text
 * fetched through T reflects the last Use call; text already on screen is not refreshed by this
 * class.
 */
using System.Collections.Generic;
using System.IO;

namespace MuLauncher.Core
{
    /// <summary>Локализация лаунчера: встроенные строки + внешние файлы lang/*.ini.</summary>
    public static class Lang
    {
        /// <summary>
        /// Holds the lowercased code from the last Use call, e.g. "ru" or "en-us", and names the
        /// ini file Use looks for. It starts as "en", matching the English table _cur holds before
        /// any Use call.
        /// </summary>
        public static string Code = "en";
        /// <summary>
        /// Starts with the English table so T works even if Use is never called. Use replaces it
        /// with a fresh dictionary each time, which keeps ini overrides for one language from
        /// leaking into the next.
        /// </summary>
        private static Dictionary<string, string> _cur = En();

        public static void Use(string code, string exeDir)
        {
            // Null falls back to "en"; lowercasing makes "RU" and "ru" pick the same table and the
            // same file.
            Code = (code ?? "en").ToLowerInvariant();
            // Any code starting with "ru", such as "ru-ru", gets the Russian table; every other
            // code, "de" included, gets English. The ini file can only add to or change one of
            // these two tables.
            _cur = Code.StartsWith("ru") ? Ru() : En();
            try
            {
                // The file name uses the whole lowercased code, so "ru-RU" looks for
                // lang/ru-ru.ini under exeDir while starting from the Russian table. A null exeDir
                // makes Path.Combine throw, and the catch below turns that into a warning.
                string f = Path.Combine(exeDir, "lang", Code + ".ini");
                // A missing file is silent, and the built-in strings are used as they are.
                if (File.Exists(f))
                {
                    Ini ini = Ini.Load(f);
                    // Entries from the Strings section are written over the built-in values key by
                    // key, so the file can change some texts, keep the rest and add new keys. The
                    // table compares keys case-sensitively.
                    foreach (KeyValuePair<string, string> kv in ini.Items("Strings"))
                    {
                        _cur[kv.Key] = kv.Value;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A broken or unreadable file only logs a warning. The chosen built-in table stays
                // in use along with any overrides copied before the failure, and Code keeps the
                // requested value.
                Log.Warn("файл языка не загружен: " + ex.Message);
            }
        }

        /// <summary>Код языка по отображаемому имени в комбобоксе.</summary>
        public static string CodeOf(string displayName)
        {
            // Null becomes empty, and trimming plus lowercasing make " Русский " and "RU" compare
            // the same way.
            string n = (displayName ?? "").Trim().ToLowerInvariant();
            // Names starting with the Cyrillic "рус" or the Latin "ru" map to "ru". Every other
            // name, an empty one included, maps to "en", so the result is always one of those two
            // codes.
            return (n.StartsWith("рус") || n.StartsWith("ru")) ? "ru" : "en";
        }

        /// <summary>
        /// Plain lookup with no formatting, so a template's {0} comes back literally when this
        /// overload is used.
        /// </summary>
        public static string T(string key)
        {
            string v;
            // An unknown key returns the key itself, so a missing translation shows on screen as,
            // for example, radio_off instead of throwing or leaving a blank label.
            return _cur.TryGetValue(key, out v) ? v : key;
        }

        public static string T(string key, params object[] args)
        {
            // The template comes from T first, so a missing key formats the key text itself.
            // string.Format uses the current culture for numbers in args and ignores extra args.
            // It throws FormatException when a template, ini overrides included, names an index
            // past the last arg or has an unmatched brace. With the English table,
            // T("need_update", 3, "12 MB") gives "Update required: 3 file(s), 12 MB".
            return string.Format(T(key), args);
        }

        /// <summary>
        /// Builds a new English table on every call, so overrides applied by Use never alter the
        /// defaults a later Use starts from.
        /// </summary>
        private static Dictionary<string, string> En()
        {
            // Values containing {0}, {1} or {2} are templates for the formatting overload of T.
            // The indices are positional: a translation may move them within its text, as
            // install_free does, and ac_strike uses {1} twice. Each templated key must keep the
            // same indices in every table and ini file, because callers pass the same arguments in
            // every language.
            return new Dictionary<string, string>
            {
                { "start", "Start" }, { "update", "Update" }, { "cancel", "Cancel" }, { "ok", "OK" },
                { "ready", "Launcher started, have a good game." },
                { "checking", "Checking for updates…" },
                { "checking_files", "Checking game files…" },
                { "uptodate", "Client is up to date." },
                { "need_update", "Update required: {0} file(s), {1}" },
                { "downloading", "Downloading update…" },
                { "done", "Update complete. Ready to play." },
                { "game_running", "Close the game before updating." },
                { "launching", "Starting the game…" },
                { "playing", "Game is running." },
                { "error", "Error: {0}" },
                { "offline", "Server offline" },
                { "online", "Server online" },
                { "settings_title", "GAME SETTINGS" },
                { "user_id", "User ID" }, { "launcher_lang", "Launcher Language" },
                { "resolution", "Screen Resolution" }, { "window_mode", "Windowed Mode" }, { "window_mode_hint", "Multi mode always runs the game in a window" }, { "mode_locked", "Close the game before switching mode" },
                { "borderless", "Borderless Mode" }, { "color_depth", "Color Depth" },
                { "color_depth_hint", "Color depth increases the range of colors you can display" },
                { "sounds", "Sounds" }, { "effects", "Effects" }, { "music", "Music" },
                { "sounds_hint", "Enable or disable sounds in the game" },
                { "discord_presence", "Show the game in Discord" }, { "graphics", "Graphics level" },
                { "repair", "Verify and repair client files" },
                { "open_folder", "Open game folder" },
                { "discord_online", "Online now: {0}" }, { "discord_enter", "ENTER" },
                { "elevate", "The launcher needs administrator rights to update files in this folder. Restart as administrator?" },
                { "no_manifest", "Update server is unreachable. You can still start the game." },
                { "no_manifest_sig", "The update server answered, but its signature did not check out. You can still start the game." },
                { "no_manifest_parse", "The update server answered with something this launcher could not read. You can still start the game." },
                { "not_installed", "The game is not installed in this folder, and the update could not be checked. {0}" },
                { "retry", "Try again" },
                { "download_client", "Download client" },
                { "no_client", "Game client not found in this folder — download it from the website." },
                { "translocated", "macOS is running the launcher from a temporary copy — see the message." },
                { "no_space", "Not enough space on drive {0}. About {1} is needed, {2} is free." },
                { "install_title", "GALVIVAN Online - Install" },
                { "install_pick", "Choose the drive to install the game on:" },
                { "install_free", "{0} free" }, { "install_low", "{0} free - {1} needed" },
                { "install_path", "The game will be installed to {0}" },
                { "install_none", "No drive has the {0} of free space the game needs." },
                { "install_go", "Install" },
                { "install_not_writable", "Cannot write to {0}. Choose another drive." },
                { "server_missing", "File is missing on the update server: {0}. Tell the administrator." },
                { "eta", "left {0}" },
                { "ac_title", "Launch blocked" },
                { "ac_processes", "Close these programs before playing:" },
                { "ac_memory", "A program is accessing the game's memory:" },
                { "ac_files", "Game files are modified:" },
                { "ac_repair", "Repair files" },
                { "ac_checking", "Checking game files…" },
                { "ac_missing", "file is missing" }, { "ac_size", "size {0} instead of {1}" },
                { "ac_hash", "checksum mismatch" },
                { "ac_killed", "The game was closed." },
                { "ac_integrity", "The game found that it was tampered with while running (a cheat or an injected program)." },
                { "ac_warned", "Close it and restart the game." },
                { "ac_strike", "Violation {0} of {1}. After {1} the launcher will stop starting the game." },
                { "ac_banned", "Launch is blocked: too many violations." },
                { "ac_banned_hint", "Contact support and give this code: {0}" },
                { "ac_unlock_hint", "If you think this is a mistake, send the request code below to support — you will get an unlock code." },
                { "ac_copy", "Copy" }, { "ac_unlock_code", "Unlock code from support:" }, { "ac_unlock", "Unlock" },
                { "ac_support", "Support (Discord)" },
                { "ac_unlock_invalid", "The code does not fit this computer or has already been used." },
                { "ac_unlock_expired", "The code has expired — ask support for a new one." },
                { "ac_unlocked", "Unlocked. You can start the game." },
                { "verify_broken", "Client files do not match the reference client: {0}" },
                { "verify_hint", "These files are not distributed by the launcher — download the client again from the website." },
                { "clients", "CLIENTS" }, { "client_n", "Client {0}" }, { "server_time", "SERVER TIME" },
                { "start_more", "One more client" },
                { "close_with_game", "Closing the launcher will also close the game ({0} client(s) running). Close?" },
                { "to_launcher", "Launcher" }, { "client_running", "{0} is running" },
                { "slots_title", "GAME CLIENTS" },
                { "slot_running", "Running" }, { "slot_ready", "Ready" }, { "slot_show", "Show" },
                { "slot_start", "Start" }, { "slot_name", "Slot name" }, { "players_online", "Players: {0}" },
                { "embed_too_big", "Resolution {0} does not fit next to the client list — choose a smaller one in settings" },
                { "mode_question", "HOW DO YOU WANT TO PLAY?" }, { "mode_play", "Play" }, { "mode_last", "Last choice" },
                { "mode_multi", "Multi" }, { "mode_multi_hint", "Several game clients side by side in one window" },
                { "mode_single", "Single" }, { "mode_single_hint", "One game client, the classic way" },
                { "radio_loading", "Loading stations…" }, { "radio_choose", "Choose a station" }, { "radio_off", "Radio is off" },
                { "radio_connecting", "Connecting…" }, { "radio_no_list", "The station list is unavailable." },
                { "radio_failed", "The stream stopped — try again." }, { "radio_no_player", "No player for the radio: Windows Media Player is missing." },
            };
        }

        /// <summary>
        /// Russian counterpart of En, chosen by Use for codes starting with "ru"; it is also built
        /// fresh on each call, so Use's overrides stay out of it.
        /// </summary>
        private static Dictionary<string, string> Ru()
        {
            // Each template here must use the same placeholder indices as the English text under
            // the same key. For example, no_space takes the drive, the needed size and the free
            // size as {0}, {1} and {2} in both tables.
            return new Dictionary<string, string>
            {
                { "start", "Играть" }, { "update", "Обновить" }, { "cancel", "Отмена" }, { "ok", "ОК" },
                { "ready", "Лаунчер запущен, приятной игры." },
                { "checking", "Проверка обновлений…" },
                { "checking_files", "Проверка файлов игры…" },
                { "uptodate", "Клиент в актуальном состоянии." },
                { "need_update", "Нужно обновление: {0} файл(ов), {1}" },
                { "downloading", "Загрузка обновления…" },
                { "done", "Обновление завершено. Можно играть." },
                { "game_running", "Закройте игру перед обновлением." },
                { "launching", "Запуск игры…" },
                { "playing", "Игра запущена." },
                { "error", "Ошибка: {0}" },
                { "offline", "Сервер offline" },
                { "online", "Сервер online" },
                { "settings_title", "НАСТРОЙКИ ИГРЫ" },
                { "user_id", "Аккаунт" }, { "launcher_lang", "Язык лаунчера" },
                { "resolution", "Разрешение экрана" }, { "window_mode", "Оконный режим" }, { "window_mode_hint", "В режиме Multi игра всегда запускается в окне" }, { "mode_locked", "Закройте игру, чтобы сменить режим" },
                { "borderless", "Оконный режим без рамки" }, { "color_depth", "Глубина цвета" },
                { "color_depth_hint", "Глубина цвета влияет на количество отображаемых оттенков" },
                { "sounds", "Звук" }, { "effects", "Эффекты" }, { "music", "Музыка" },
                { "sounds_hint", "Включение и отключение звуков в игре" },
                { "discord_presence", "Показывать игру в Discord" }, { "graphics", "Качество графики" },
                { "repair", "Проверить файлы клиента" },
                { "open_folder", "Открыть папку с игрой" },
                { "discord_online", "Сейчас онлайн: {0}" }, { "discord_enter", "ВОЙТИ" },
                { "elevate", "Для обновления файлов в этой папке нужны права администратора. Перезапустить лаунчер от админа?" },
                { "no_manifest", "Сервер обновлений недоступен. Игру можно запустить как есть." },
                { "no_manifest_sig", "Сервер обновлений ответил, но подпись не сошлась. Игру можно запустить как есть." },
                { "no_manifest_parse", "Сервер обновлений ответил непонятным для лаунчера файлом. Игру можно запустить как есть." },
                { "not_installed", "Игра в этой папке не установлена, а обновление проверить не удалось. {0}" },
                { "retry", "Повторить" },
                { "download_client", "Скачать клиент" },
                { "no_client", "Клиент игры не найден в этой папке — скачайте его с сайта." },
                { "translocated", "macOS запустила лаунчер из временной копии — смотрите сообщение." },
                { "no_space", "Недостаточно места на диске {0}. Нужно ~{1}, свободно {2}." },
                { "install_title", "GALVIVAN Online - Установка" },
                { "install_pick", "Выберите диск, на который установить игру:" },
                { "install_free", "свободно {0}" }, { "install_low", "свободно {0} - нужно {1}" },
                { "install_path", "Игра будет установлена в {0}" },
                { "install_none", "Ни на одном диске нет {0} свободного места, которые нужны игре." },
                { "install_go", "Установить" },
                { "install_not_writable", "Не удаётся записать в {0}. Выберите другой диск." },
                { "server_missing", "Файла нет на сервере обновлений: {0}. Сообщите администратору." },
                { "eta", "осталось {0}" },
                { "ac_title", "Запуск заблокирован" },
                { "ac_processes", "Закройте эти программы перед игрой:" },
                { "ac_memory", "Программа обращается к памяти игры:" },
                { "ac_files", "Файлы игры изменены:" },
                { "ac_repair", "Восстановить файлы" },
                { "ac_checking", "Проверка файлов игры…" },
                { "ac_missing", "файла нет" }, { "ac_size", "размер {0} вместо {1}" },
                { "ac_hash", "контрольная сумма не совпала" },
                { "ac_killed", "Игра закрыта." },
                { "ac_integrity", "Игра обнаружила, что во время работы её изменили (чит или внедрённая программа)." },
                { "ac_warned", "Закройте их и перезапустите игру." },
                { "ac_strike", "Нарушение {0} из {1}. После {1} лаунчер перестанет запускать игру." },
                { "ac_banned", "Запуск заблокирован: слишком много нарушений." },
                { "ac_banned_hint", "Обратитесь в поддержку и назовите код: {0}" },
                { "ac_unlock_hint", "Если считаете это ошибкой, отправьте код запроса ниже в поддержку — вам пришлют код разблокировки." },
                { "ac_copy", "Копировать" }, { "ac_unlock_code", "Код разблокировки от поддержки:" }, { "ac_unlock", "Разблокировать" },
                { "ac_support", "Поддержка (Discord)" },
                { "ac_unlock_invalid", "Код не подходит к этому компьютеру или уже использован." },
                { "ac_unlock_expired", "Срок кода истёк — попросите у поддержки новый." },
                { "ac_unlocked", "Блокировка снята. Можно играть." },
                { "verify_broken", "Файлы клиента не совпадают с эталоном: {0}" },
                { "verify_hint", "Эти файлы лаунчер не раздаёт — перекачайте клиент с сайта." },
                { "clients", "КЛИЕНТЫ" }, { "client_n", "Клиент {0}" }, { "server_time", "ВРЕМЯ СЕРВЕРА" },
                { "start_more", "Ещё клиент" },
                { "close_with_game", "Закрытие лаунчера закроет и игру (запущено клиентов: {0}). Закрыть?" },
                { "to_launcher", "Лаунчер" }, { "client_running", "{0} — в игре" },
                { "slots_title", "КЛИЕНТЫ" },
                { "slot_running", "В игре" }, { "slot_ready", "Готов" }, { "slot_show", "Показать" },
                { "slot_start", "Запустить" }, { "slot_name", "Название слота" }, { "players_online", "Игроков: {0}" },
                { "embed_too_big", "Разрешение {0} не помещается рядом со списком клиентов — выберите меньше в настройках" },
                { "mode_question", "КАК БУДЕТЕ ИГРАТЬ?" }, { "mode_play", "Играть" }, { "mode_last", "Прошлый выбор" },
                { "mode_multi", "Мульти" }, { "mode_multi_hint", "Несколько клиентов игры рядом в одном окне" },
                { "mode_single", "Один клиент" }, { "mode_single_hint", "Один клиент игры, как обычно" },
                { "radio_loading", "Загрузка станций…" }, { "radio_choose", "Выберите станцию" }, { "radio_off", "Радио выключено" },
                { "radio_connecting", "Подключение…" }, { "radio_no_list", "Список станций недоступен." },
                { "radio_failed", "Поток оборвался — попробуйте ещё раз." }, { "radio_no_player", "Нет проигрывателя для радио: не найден Windows Media Player." },
            };
        }
    }
}
