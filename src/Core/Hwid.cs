namespace MuLauncher.Core
{
    /// <summary>Идентификатор железа этого ПК.</summary>
    public static class Hwid
    {
        public static string Get() { return GalviVan.Core.Machine.MachineId.Get(); }
    }
}
