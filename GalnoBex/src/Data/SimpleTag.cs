/*
 * Holds one tag word with its entity, an occurrence count that starts at 1 and that
 * TagHelper.AppendTag raises for repeats, and the Guid of the source row plus a lookup Guid, which
 * the shorter constructor sets equal to the row Guid.
 */
using System;


namespace GalnoBex.Data
{
    public class SimpleTag : ITag
    {
        public int Count { get; set; }

        public string Entity { get; set; }

        public string TagString { get; set; }

        public Guid RowGuid { get; set; }

        public Guid LookupRowGuid { get; set; }

        public SimpleTag(string entity, string tag, Guid rowGuid, Guid lookupRowGuid)
        {
            this.Count = 1;
            this.Entity = entity;
            this.TagString = tag;
            this.RowGuid = rowGuid;
            this.LookupRowGuid = lookupRowGuid;
        }

        public SimpleTag(string entity, string tag, Guid rowGuid)
        {
            this.Count = 1;
            this.Entity = entity;
            this.TagString = tag;
            this.RowGuid = rowGuid;
            this.LookupRowGuid = rowGuid;
        }
    }
}
