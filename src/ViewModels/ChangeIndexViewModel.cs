/*
 * Holds a pair of integer indexes, a previous one and a current one.
 */
namespace Lorvitor.Datastore.ViewModels
{
    public class ChangeIndexViewModel
    {
        public int PreviousIndex { get; set; }
        public int CurrentIndex { get; set; }
    }
}
