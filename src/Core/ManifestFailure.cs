namespace MuLauncher.Core
{
    /// <summary>manifest yukleme hata nedeni</summary>
    public enum ManifestFailure
    {
        /// <summary>HTTP hatasi, TCP timeout, DNS vb</summary>
        Network,
        /// <summary>imza dogrulanamadi</summary>
        Signature,
        /// <summary>manifest parse edilemedi</summary>
        Parse
    }
}
