namespace BelleRia
{
    /// <summary>Whether BusinessBase.submit writes System_OperationLog (None: no).</summary>
    public enum LoggerType { None, Add, add, Log }
}
