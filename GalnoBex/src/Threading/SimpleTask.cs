namespace GalnoBex.Threading
{
    /// <summary>
    /// State of work run on another thread; the worker sets the fields, the caller polls them.
    /// </summary>
    public class SimpleTask<T>
    {
        public object Tag { get; set; }
        public volatile bool IsRunning;
        public string Status { get; set; }
        public T Result { get; set; }
        public bool IsError { get; set; }
    }
}
