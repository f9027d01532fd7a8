namespace OBRELIA.Obdario.NetManager.Driver
{
    public abstract class ModuleAddress
    {
        public abstract override string ToString();
    }
}
