namespace PIVPN.WindowsManager.Services
{
    /// <summary>
    /// Esito dei controlli di boot effettuati in Program.cs (UI-free).
    /// </summary>
    public sealed class BootResult
    {
        /// <summary>
        /// Success with ProfileExists false means boot finished but registration is still required.
        /// </summary>
        public bool Success { get; set; }
        public bool ProfileExists { get; set; }
        public string ProfileId { get; set; }
        public string ErrorMessage { get; set; }
    }
}
