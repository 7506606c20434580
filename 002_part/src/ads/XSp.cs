namespace ads
{
    /// <summary>Primary product info held by an AIDB row; no member of it is read.</summary>
    public class XSp
    {
    }
}
