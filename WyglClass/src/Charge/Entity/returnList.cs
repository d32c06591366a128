namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// Reply of the settlement system's import calls (retCode 000000 = OK, 999999 = failed).
    /// </summary>
    public class returnList
    {
        public shead shead { get; set; }
    }
}
