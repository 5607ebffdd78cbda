namespace SyriNor.Controllers
{
    /// <summary>
    /// The Office 365 module a command needs a connection to.
    /// </summary>
    public enum ModuleType
    {
        AzureAD,
        Exchange,
        MsOnline
    }
}
