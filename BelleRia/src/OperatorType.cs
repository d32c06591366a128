namespace BelleRia
{
    /// <summary>What BusinessBase.submit does; the spellings are the callers' own.</summary>
    public enum OperatorType { Add, Insert, INSERT, insert, Modify, Update, UPDATE, update, Delete }
}
