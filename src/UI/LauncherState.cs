using System.Windows.Forms;

namespace MuLauncher.UI
{
    /// <summary>
    /// launcher ui durumlari
    /// </summary>
    public enum LauncherState
    {
        /// <summary>launcher startup fazi — kontrol suruyor</summary>
        Checking,
        /// <summary>game client bulunamadi</summary>
        NeedClient,
        /// <summary>update gerekiyor</summary>
        NeedUpdate,
        /// <summary>update suruyor</summary>
        Updating,
        /// <summary>hazir — basla aktif</summary>
        Ready,
        /// <summary>game calisiyor</summary>
        Playing,
        /// <summary>hata durumu</summary>
        Error,
        /// <summary>client kurulu degil</summary>
        NotInstalled
    }
}
