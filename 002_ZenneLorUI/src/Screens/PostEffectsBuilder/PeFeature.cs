namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    /// <summary>
    /// Tab-scope filter for the left nav. <c>Everything</c> shows every
    /// effect; the engine-side feature tabs (Person / Gear / Location /
    /// Environment / Post FX) hide effects that don't conventionally apply
    /// to that group. The engine exposes the full effect catalog regardless;
    /// this enum is purely UI categorization.
    /// </summary>
    public enum PeFeature
    {
        Everything = 0,
        Person,
        Gear,
        Location,
        Environment,
        PostFx,
    }
}
