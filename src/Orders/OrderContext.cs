namespace OBRELIA.Obdario.NetManager.Orders
{
    /// <summary>
    /// Fields are public and unguarded, and start as false and zero.
    /// </summary>
    class OrderContext
    {
        public bool UpdateFailed;
        public int UpdateNrInModule;
    }
}
