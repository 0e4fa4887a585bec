/*
 * Describes a titled search over one IdObject type: its connection, auto-refresh flag and GUID,
 * and GetFinder, which supplies the Finder that runs it.
 */
using System;
using GalnoBex.Logging;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL.Finders;

namespace Alravik.VisualCasino.SinClient7
{
    public interface ISinSearchCriteria<T> where T : IdObject
    {
        public string Title { get; set; }

        public bool ForAutoRefresh { get; set; }
        public SinConnection2 SinConnection { get; set; }

        public Finder<T> GetFinder();
        public Guid SearchGuid { get; set; }
    }
}
