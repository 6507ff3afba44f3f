namespace Lorvitor.Datastore.Logic
{
    /// <summary>
    /// Marker interface of Logic; it declares no members.
    /// </summary>
    public interface ILogic
    {
    }
}
