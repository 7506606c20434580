namespace ads
{
    /// <summary>Primary product type held by an AIDB row; no member of it is read.</summary>
    public class SPTP
    {
    }
}
