namespace MuLauncher.Core
{
    /// <summary>Одна находка античита.</summary>
    public class CheatProblem
    {
        public enum Kind { ModifiedFile, BlockedProcess, MemoryOpener }
        /// <summary>Block первым: изменённый файл Severity не ставит и должен блокировать.</summary>
        public enum Level { Block, Warn }

        public Kind Type { get; set; }
        public Level Severity { get; set; }
        public string What { get; set; }
        public string Details { get; set; }

        public override string ToString()
        {
            return Type + "/" + Severity + ": " + What + (string.IsNullOrEmpty(Details) ? "" : " — " + Details);
        }
    }
}
