/*
 * Wraps an arbitrary object in a single settable Item property.
 */
namespace GalnoBex.Controls
{
    public class DragDropHolder
    {
        public object Item { get; set; }

        public DragDropHolder(object item)
        {
            this.Item = item;
        }
    }
}
