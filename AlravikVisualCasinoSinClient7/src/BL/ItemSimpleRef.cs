/*
 * Pairs an untyped item with a list of references; StartUploadPhotos casts the item to an image.
 * The two-argument constructor keeps the given list itself, so later changes to it show through.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class ItemSimpleRef
    {
        public object item { get; set; }
        public List<SimpleRef> references { get; set; }

        public ItemSimpleRef()
        {
            this.item = null;
            this.references = new List<SimpleRef>();
        }

        public ItemSimpleRef(object item, List<SimpleRef> references)
        {
            this.item = item;
            this.references = references;
        }
    }
}
