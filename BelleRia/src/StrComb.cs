namespace BelleRia
{
    /// <summary>How a condition joins the ones before it.</summary>
    public enum StrComb { And }
}
