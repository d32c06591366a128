namespace BelleRia.Ado
{
    /// <summary>Kind of change recorded in a user's field history.</summary>
    public enum EUserHistoryChangeType { Modify = 1 }
}
