/*
 * Records one search's status text, log lines, result strings and full result objects, all
 * starting empty.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class SearchHistory<T>:IdObject
        where T:IdObject
    {
        public string searchStatus = "";
        public List<string> searchLogs = new List<string>();
        public List<string> results = new List<string>();
        public List<T> fullResults = new List<T>();
    }
}
