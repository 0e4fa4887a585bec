/*
 * Finder subclasses that supply the search path and a cloning step for events and for expanded
 * events.
 */
using GalnoBex.Json;
using Alravik.VisualCasino.SinClient7.BL.Finders;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class EventFinder : Finder<Event>
	{
		public string suspect_id;
		public string eventType;
		public string localParam;

		/// <summary>
		/// Plain events search this path; the expanded finder below uses searchExtV2.
		/// </summary>
		protected override string getEndPoint()
        {
			return "/api/v1/event/search" ;
        }

        public override Finder<Event> clone()
        {
            // The clone round-trips through JSON, so the copy carries only what serializes.
            return Json.ToObject<EventFinder>(Json.ToString(this),true) ;
        }
    }

	public class EventExpandedFinder : Finder<EventExpanded>
	{
		public string suspect_id;

		protected override string getEndPoint()
        {
            return "/api/v1/event/searchExtV2";
        }

        protected string getEndPointV2()
        {
            return "/api/v1/event/searchExt";
        }

        public override Finder<EventExpanded> clone()
        {
            return Json.ToObject<EventExpandedFinder>(Json.ToString(this), true);
        }
    }
}
