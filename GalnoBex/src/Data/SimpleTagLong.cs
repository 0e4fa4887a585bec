/*
 * Same shape as SimpleTag but keyed by long row ids: Count starts at 1 and TagLongHelper.AppendTag
 * raises it for repeats, and the three-argument constructor reuses rowId as the lookup id.
 */
namespace GalnoBex.Data
{
    public class SimpleTagLong : ITagLong
    {
        public int Count { get; set; }

        public string Entity { get; set; }

        public string TagString { get; set; }

        public long RowId { get; set; }

        public long LookupRowId { get; set; }

        public SimpleTagLong(string entity, string tag, long rowId, long lookupRowId)
        {
            this.Count = 1;
            this.Entity = entity;
            this.TagString = tag;
            this.RowId = rowId;
            this.LookupRowId = lookupRowId;
        }

        public SimpleTagLong(string entity, string tag, long rowId)
        {
            this.Count = 1;
            this.Entity = entity;
            this.TagString = tag;
            this.RowId = rowId;
            this.LookupRowId = rowId;
        }
    }
}
