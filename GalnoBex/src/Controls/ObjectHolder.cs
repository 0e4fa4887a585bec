/*
 * Wraps either an arbitrary object with a fixed display string, or an IDisplay whose text is read
 * again on every call. ObjectHolderComparer orders holders by that text and puts nulls last.
 */
using System.Collections.Generic;

namespace GalnoBex.Controls
{
    public class ObjectHolder : IDisplay
    {
        public object Object { get; set; }
        public string Display { get; set; }
        public IDisplay DisplayObject { get; set; }

        public ObjectHolder(object obj, string display)
        {
            DisplayObject = null;
            Object = obj;
            Display = display;
        }
        public ObjectHolder(IDisplay displayObject)
        {
            DisplayObject = displayObject;
            Object = displayObject;
            Display = displayObject.ToDisplay();
        }


        /// <summary>
        /// The display text follows the wrapped IDisplay live, so later changes to its text show
        /// up; Display is used only when there is no wrapped IDisplay.
        /// </summary>
        public string ToDisplay()
        {
            if (DisplayObject == null)
                return Display;
            else
                return DisplayObject.ToDisplay();
        }

        /// <summary>
        /// List controls call ToString, so they show the same text as ToDisplay.
        /// </summary>
        public override string ToString()
        {
            return ToDisplay();
        }

        public static IComparer<ObjectHolder> GetComparer()
        {
            return new ObjectHolderComparer();
        }
    }

    public class ObjectHolderComparer : IComparer<ObjectHolder>
    {
        /// <summary>
        /// A null sorts after any non-null holder (x null returns 1). Non-null holders are ordered
        /// by their display strings through Utils.NumericStringComparer.CompareStatic.
        /// </summary>
        public int Compare(ObjectHolder x, ObjectHolder y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return 1;
            if (y == null)
                return -1;
            return Utils.NumericStringComparer.CompareStatic(x.ToDisplay(), y.ToDisplay());
        }
    }
}
