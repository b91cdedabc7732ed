/*
 * Supplies the updater window's user-facing strings in two fixed sets, one Russian and one
 * English, and picks one set by language code. Strings with a {0} placeholder stay private and are
 * only handed out through methods that fill in a version, a duration or a second count. All
 * filling goes through Format with the invariant culture. The other strings are exposed as they
 * are.
 */
using System;
using System.Globalization;

namespace torraVik.Updater
{
    sealed class UpdaterText
    {
        /// <summary>
        /// These fields hold patterns with a {0} placeholder, so callers reach them only through
        /// the formatting methods below.
        /// </summary>
        readonly string _installing;
        readonly string _elapsed;
        readonly string _skip;
        readonly string _rebootRequired;
        readonly string _timeout;

        /// <summary>
        /// The constructor is private, so only the two static sets exist. Its parameter order must
        /// match the argument order in the Russian and English initializers.
        /// </summary>
        UpdaterText(
            string installing,
            string hint,
            string elapsed,
            string skip,
            string ok,
            string rebootRequired,
            string relaunchFailed,
            string waiting,
            string timeout,
            string launchFailed)
        {
            _installing = installing;
            Hint = hint;
            _elapsed = elapsed;
            _skip = skip;
            Ok = ok;
            _rebootRequired = rebootRequired;
            RelaunchFailed = relaunchFailed;
            Waiting = waiting;
            _timeout = timeout;
            LaunchFailed = launchFailed;
        }

        public string Title
        {
            get { return "torraVik"; }
        }

        public string Hint { get; }

        public string Ok { get; }

        public string RelaunchFailed { get; }

        public string Waiting { get; }

        public string LaunchFailed { get; }

        public string Timeout
        {
            get { return _timeout; }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "RU", "ru-RU" and null all return the
        /// English set.
        /// </summary>
        public static UpdaterText For(string language)
        {
            return string.Equals(language, "ru", StringComparison.Ordinal) ? Russian : English;
        }

        public string Installing(string version)
        {
            return Format(_installing, version);
        }

        public string RebootRequired(string version)
        {
            return Format(_rebootRequired, version);
        }

        public string Elapsed(TimeSpan elapsed)
        {
            // A negative span, such as one from a clock that moved backwards, is shown as 0:00.
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Minutes are not wrapped into hours. For example, 75 s gives TotalMinutes 1.25, which
            // becomes 1, and Seconds 15, so the result is "1:15". 65 min 5 s gives "65:05".
            var value = Format("{0}:{1:00}",
                ((int)elapsed.TotalMinutes).ToString(CultureInfo.InvariantCulture), elapsed.Seconds);
            return Format(_elapsed, value);
        }

        public string Skip(int seconds)
        {
            return Format(_skip, seconds);
        }

        /// <summary>
        /// The invariant culture keeps digits and separators the same whatever the user's regional
        /// settings are.
        /// </summary>
        static string Format(string pattern, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, pattern, args);
        }

        /// <summary>
        /// Arguments go in constructor order: installing, hint, elapsed, skip, ok, rebootRequired,
        /// relaunchFailed, waiting, timeout, launchFailed.
        /// </summary>
        static readonly UpdaterText Russian = new UpdaterText(
            "Устанавливается обновление torraVik до версии {0}",
            "Это может занять несколько минут: Windows проверяет установщик.",
            "Прошло {0}",
            "Запустить без обновления ({0})",
            "ОК",
            "Чтобы завершить обновление до версии {0}, перезагрузите компьютер",
            "Обновление установлено. Запустите torraVik из меню «Пуск»",
            "Ждём, пока torraVik закроется…",
            "Установка идёт дольше обычного и продолжается в Windows. Запустите torraVik из меню «Пуск» позже",
            "Не удалось запустить torraVik. Запустите его из меню «Пуск»");

        static readonly UpdaterText English = new UpdaterText(
            "Installing the torraVik update to version {0}",
            "This may take a few minutes while Windows checks the installer.",
            "Elapsed {0}",
            "Start without updating ({0})",
            "OK",
            "Restart your computer to finish updating to version {0}",
            "The update is installed. Start torraVik from the Start menu",
            "Waiting for torraVik to close…",
            "The installation is taking longer than usual and continues in Windows. Start torraVik from the Start menu later",
            "Could not start torraVik. Start it from the Start menu");
    }
}
