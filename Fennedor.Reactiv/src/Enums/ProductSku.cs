namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// The product build. The start code names the interactive whiteboard build Stage (its test
    /// build is "Reactiv.IWB.Test"), the professional build Professional and the wall build Wall,
    /// AppInfo names them IWB, PRO and WALL: each pair is one value.
    /// </summary>
    public enum ProductSku
    {
        PRO = 0,
        Professional = PRO,
        IWB,
        Stage = IWB,
        WALL,
        Wall = WALL,
        Studio,
        Home,
        Touch,
        Onehub,
    }
}
