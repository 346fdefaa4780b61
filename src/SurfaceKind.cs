namespace BelteVo
{
    /// <summary>
    /// The surface a special platform is made of. The first four follow the order of the standard
    /// preset families (melvolin, areia, vulcanica, bolha); Ice is the melvolin surface under its
    /// older name.
    /// </summary>
    public enum SurfaceKind
    {
        Melvolin,
        Sand,
        Volcanic,
        Bubble,
        Wood,
        Cloud,
        RootGrass,
        Ice = Melvolin
    }
}
