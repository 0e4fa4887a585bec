/*
 * Shows IDisplay objects as pill-shaped tags grouped into coloured, rounded category boxes inside
 * a scrolling panel, each tag with a close "x" at its right end. Add records every tag both in a
 * flat list, used for mouse hit-testing, and under its category in a dictionary, used for layout
 * and drawing. On every paint, each category lays itself and its tags out left to right with
 * wrapping, and the lowest edge reached is kept in maxY. A 1x1 dummy panel is then moved to that
 * depth so AutoScroll covers the full content height. Mouse moves find the tag under the cursor
 * and whether the pointer is over its close area. A click there raises ItemClosedClick and removes
 * the tag if the handler allows it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace GalnoBex.Controls
{
    public partial class TagControl : UserControl
    {
        /// <summary>
        /// Maps each category object to its drawable box; a category's tags are kept in that box's
        /// tags list. Keys are matched by the IDisplay's equality, so adding with an equal category
        /// object reuses the existing box.
        /// </summary>
        Dictionary<IDisplay, DrawableCategory> categoryTags = new Dictionary<IDisplay, DrawableCategory>();
        /// <summary>
        /// Flat list of every tag across all categories, searched in insertion order for
        /// hit-testing.
        /// </summary>
        List<DrawableTag> tags = new List<DrawableTag>();

        public TagControl()
        {
            InitializeComponent();
            
            HorizontalPadding = 3;
            VerticalPadding = 3;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int VerticalPadding { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int HorizontalPadding { get; set; }

        /// <summary>
        /// Casts every category key to T; a key of another type causes an InvalidCastException.
        /// </summary>
        public List<T> GetCategories<T>() where T: IDisplay
        {
            List<T> result = new List<T>();
            foreach (IDisplay categoryObj in categoryTags.Keys)
            {
                T obj = (T)categoryObj;
                result.Add(obj);
            }
            return result;
        }
        /// <summary>
        /// The category must already exist, or the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public List<T> GetTags<T>(IDisplay category) where T : IDisplay
        {
            List<T> result = new List<T>();
            foreach (DrawableTag tag in categoryTags[category].tags)
            {
                result.Add((T)tag.DisplayObject);
            }
            return result;
        }
        /// <summary>
        /// Does not repaint; call Redraw to clear the display.
        /// </summary>
        public void Clear()
        {
            this.categoryTags.Clear();
            this.tags.Clear();
        }
        /// <summary>
        /// Invalidate followed by Update paints synchronously, for both the control and the inner
        /// panel where the tags are drawn.
        /// </summary>
        public void Redraw()
        {
            this.Invalidate();
            this.Update();
            panelScroll.Invalidate();
            panelScroll.Update();
        }
        /// <summary>
        /// The tag goes into both the flat list and its category. New categories alternate light
        /// green and light blue through usedGreen, so adjacent new categories get different
        /// colours. Pass invalidate false when adding many items, then redraw once.
        /// </summary>
        public void Add(IDisplay categoryDisplayObj, IDisplay displayObj, bool invalidate)
        {
            DrawableTag tag = new DrawableTag();
            tag.DisplayObject = displayObj;
            this.tags.Add(tag);

            DrawableCategory category;
            if (categoryTags.ContainsKey(categoryDisplayObj))
            {
                category = categoryTags[categoryDisplayObj];
                categoryTags[categoryDisplayObj].tags.Add(tag);
            }
            else
            {
                if(!usedGreen)
                {
                    category = new DrawableCategory(Color.LightGreen, Color.Green);
                    usedGreen = true;
                }
                else
                {
                    category = new DrawableCategory(Color.LightBlue, Color.Blue);
                    usedGreen = false;

                }
                category.DisplayObject = categoryDisplayObj;
                category.tags.Add(tag);
                categoryTags.Add(categoryDisplayObj, category);
               
            }
            if(invalidate)
                Redraw();
        }

        bool usedGreen = false;
        
        
        
        /// <summary>
        /// BringToFront keeps the label above panelScroll so the hit-test readout is visible.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool ShowDebug
        {
            get
            {
                return labelDebug.Visible;
            }
            set
            {
                labelDebug.Visible = value;
                labelDebug.BringToFront();
            }
        }

        /// <summary>
        /// Fills two categories with count tags each, repaints once at the end and shows the debug
        /// label.
        /// </summary>
        public void Test(int count)
        {
            TestDisplay showIn = new TestDisplay(100);
            for (int i = 0; i < count; i++)
            {
                TestDisplay d = new TestDisplay(i);
                Add(showIn, d, false);
            }
            TestDisplay showIn2 = new TestDisplay(200);
            for (int i = 0; i < count; i++)
            {
                TestDisplay d = new TestDisplay(i);
                Add(showIn2, d, false);
            }
            this.Invalidate();
            ShowDebug = true;
        }

        /// <summary>
        /// Wrap width for tag layout: the control width minus a vertical scrollbar, so tags are not
        /// hidden under the scrollbar when it appears.
        /// </summary>
        float maxX
        {
            get
            {
                return this.Size.Width - SystemInformation.VerticalScrollBarWidth;
            }
        }
        
        /// <summary>
        /// Bottom of the laid-out content, updated during paint. It only grows until a removal
        /// resets it to 0.
        /// </summary>
        float maxY = 0;
        public float MaxY { get { return maxY; } }
        public float MaxX { get { return maxX; } }
                
        /// <summary>
        /// Layout and drawing share one pass. Tags are positioned in content coordinates starting
        /// at (0,0), and the graphics are shifted by AutoScrollPosition, which is zero or negative,
        /// so scrolled content is drawn moved up.
        /// </summary>
        private void panelScroll_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Point p = panelScroll.AutoScrollPosition;
            if (p.X != 0 || p.Y != 0)
            {
                e.Graphics.TranslateTransform(panelScroll.AutoScrollPosition.X, panelScroll.AutoScrollPosition.Y);
            }

            float x = 0;
            float y = 0;
            using (Brush b = new SolidBrush(this.ForeColor)){
                foreach (KeyValuePair<IDisplay,DrawableCategory> kvp in categoryTags)
                {
                    kvp.Value.SetTagLocation(e.Graphics, this.Font, ref x, ref y, maxX, ref maxY, VerticalPadding, HorizontalPadding);
                }

                // Child locations in an auto-scrolling panel are relative to the visible area, so
                // the scroll offset is subtracted to put the dummy panel's bottom at maxY in
                // content terms. When it moves, the panel is repainted and the last mouse event is
                // replayed, so the hover state matches the new layout.
                if (panelDummyScroll.Location.Y != (int)Math.Ceiling(maxY) - panelDummyScroll.Height - panelScroll.VerticalScroll.Value)
                {
                    panelDummyScroll.Location = new Point(0, (int)Math.Ceiling(maxY) - panelDummyScroll.Height - panelScroll.VerticalScroll.Value);
                    panelScroll.Invalidate();
                    if (lastMouseEventArgs != null)
                    {
                        panelScroll_MouseMove(panelScroll, lastMouseEventArgs);
                    }
                }
                // The background is filled here, after layout, and all categories with their tags
                // are painted over it.
                using (Brush b2 = new SolidBrush(this.BackColor))
                {
                    e.Graphics.FillRectangle(b2, 0, 0, panelScroll.Width, panelScroll.Height);
                }
                foreach (KeyValuePair<IDisplay, DrawableCategory> kvp in categoryTags)
                {
                    kvp.Value.Draw(e.Graphics, this.Font, b);
                }
            }
        }

        private void panelScroll_Scroll(object sender, ScrollEventArgs e)
        {
            panelScroll.Invalidate();
        }

        
        MouseEventArgs lastMouseEventArgs;
        DrawableTag overTag;
        DrawableTag overXTag;
        
        /// <summary>
        /// Adds the scroll offsets to convert the pointer into the content coordinates used for tag
        /// Locations. The first tag containing the point, edges included, wins. Category boxes are
        /// not in the flat list, so only tags can be hovered.
        /// </summary>
        private void panelScroll_MouseMove(object sender, MouseEventArgs e)
        {
            lastMouseEventArgs = e;
            int x = e.Location.X + panelScroll.HorizontalScroll.Value;
            int y = e.Location.Y + panelScroll.VerticalScroll.Value;
            overTag = null;
            overXTag = null;
            foreach (DrawableTag t in tags)
            {
                if (t.Location.X <= x)
                {
                    if (t.Location.X + t.Size.Width >= x)
                    {
                        if (t.Location.Y <= y)
                        {
                            if (t.Location.Y + t.Size.Height >= y)
                            {
                                overTag = t;
                                break;
                            }
                        }
                    }
                }
            }

            string overDisplay = "";
            if(overTag == null)
            {
                overDisplay = " None";
                panelScroll.Cursor = Cursors.Arrow;
            }
            else
            {
                overDisplay = overTag.ToString();
                bool overX = false;
                // The close area is the rightmost SizeOfX pixels of the tag. For example, a tag at
                // X=10 with width 100 has its close area from 90 to 110, where the cursor turns
                // into a hand and overXTag is set.
                if (overTag.Location.X + overTag.Size.Width - overTag.SizeOfX <= x)
                {
                    if (overTag.Location.X + overTag.Size.Width >= x)
                    {
                        if (overTag.Location.Y <= y)
                        {
                            if (overTag.Location.Y + overTag.Size.Height >= y)
                            {
                                panelScroll.Cursor = Cursors.Hand;
                                overXTag = overTag;
                                overX = true;
                            }
                        }
                    }
                }
                if (!overX)
                    panelScroll.Cursor = Cursors.Arrow;

            }
            // Screen position, content position and hovered tag, shown only when ShowDebug is on.
            labelDebug.Text = e.Location.X.ToString() + ", " + e.Location.Y.ToString() + ": " + x.ToString() + ", " + y.ToString() + ": " + overDisplay;
        }

        private event MouseEventHandler itemClosedClick;
        public event MouseEventHandler ItemClosedClick
        {
            add
            {
                itemClosedClick += value;
            }
            remove
            {
                itemClosedClick -= value;
            }
        }
        /// <summary>
        /// Without subscribers, removal is allowed. With subscribers, a handler must set
        /// AllowRemove to true to let the tag be removed.
        /// </summary>
        private void DoItemClosedClick(object sender, MouseEventArgs e)
        {
            if (itemClosedClick != null)
            {
                itemClosedClick(sender, e);
            }
            else
                AllowRemove = true;
        }
        /// <summary>
        /// Reset to false before each close click; the ItemClosedClick handler sets it to true to
        /// permit removal.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool AllowRemove { get; set; }
        /// <summary>
        /// Holds the display object of the tag being closed, for the ItemClosedClick handler to
        /// read.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public IDisplay ClosingObject { get; set; }

        /// <summary>
        /// Acts only when the last mouse move put the pointer on a close area.
        /// </summary>
        private void panelScroll_MouseClick(object sender, MouseEventArgs e)
        {
            if (overXTag != null)
            {
                AllowRemove = false;
                ClosingObject = overXTag.DisplayObject;
                DoItemClosedClick(sender, e);
                if (!AllowRemove)
                    return;

                // The tag is removed from the flat list and from every category. Categories left
                // empty are collected first and deleted afterwards, because the dictionary cannot
                // change while it is being enumerated.
                tags.Remove(overXTag);
                List<IDisplay> deleteKeys = new List<IDisplay>();
                foreach (KeyValuePair<IDisplay, DrawableCategory> kvp in categoryTags)
                {
                    kvp.Value.tags.Remove(overXTag);
                    if (kvp.Value.tags.Count <= 0)
                    {
                        deleteKeys.Add(kvp.Key);
                    }
                }
                foreach (IDisplay delKey in deleteKeys)
                {
                    categoryTags.Remove(delKey);
                }
                overTag = null;
                overXTag = null;
                // Resetting maxY lets the next paint recompute the content height, so the scroll
                // range can shrink after the removal.
                maxY = 0;
                panelScroll.Invalidate();
                if (lastMouseEventArgs != null)
                {
                    panelScroll_MouseMove(panelScroll, lastMouseEventArgs);
                }
            }
        }
    }

    /// <summary>
    /// A single tag, drawn as a rounded pill with a darker close area SizeOfX pixels wide at its
    /// right end. Location and Size are valid only after SetTagLocation or CalcSize has run during
    /// paint.
    /// </summary>
    class DrawableTag
    {
        public DrawableTag()
        {
            this.BackColor = System.Drawing.Color.LightGray;
            this.BackColorClose = System.Drawing.Color.Gray;
            this.SizeOfX = 20;
            this.VerticalPadding = 2;
        }
        public override string ToString()
        {
            if (this.DisplayObject == null)
                return "";
            return this.DisplayObject.ToDisplay();
        }
        public IDisplay DisplayObject { get; set; }
        public PointF Location { get; set; }
        public Color BackColor { get; set; }
        public Color BackColorClose { get; set; }
        public SizeF Size { get; set; }
        public float SizeOfX { get; set; }
        public float VerticalPadding { get; set; }
        /// <summary>
        /// Places the tag at the running cursor (x, y) and advances x past it plus
        /// horizontalPadding. It wraps to a new row when the tag would pass maxX. For example, with
        /// maxX 200, x 150 and width 80, the tag moves to x=0 on the next row and x becomes 83 with
        /// padding 3. A tag wider than maxX is shifted left by its overflow, so with width 250 at x
        /// 0 it is placed at X=-53.
        /// </summary>
        public virtual void SetTagLocation(Graphics g, Font f, ref float x, ref float y, float maxX, ref float maxY, float verticalPadding, float horizontalPadding)
        {
            SizeF size = CalcSize( g, f);
            if(x + size.Width > maxX)
            {
                y = y + size.Height + verticalPadding;
                x = 0;
            }
            this.Location = new PointF(x, y);
            x = x + size.Width + horizontalPadding;
            if (y + size.Height > maxY)
            {
                maxY = y + size.Height;
            }
            if(x > maxX)
            {
                float newX = this.Location.X - (x - maxX);
                this.Location = new PointF(newX, y);
                
            }
        }
        /// <summary>
        /// Measures the display text, or "ABC" if the text is empty, so empty tags keep a normal
        /// height. It then adds SizeOfX for the close area and VerticalPadding above and below, and
        /// stores the result in Size.
        /// </summary>
        public virtual SizeF CalcSize(Graphics g, Font f)
        {
            if (this.DisplayObject == null)
                return new SizeF(0, 0);

            string display = this.DisplayObject.ToDisplay();
            if (string.IsNullOrEmpty(display))
                display = "ABC";
           
            SizeF size = g.MeasureString(display, f);
            size.Width += SizeOfX;
            size.Height += VerticalPadding * 2;
            this.Size = size;
            return size;
        }

        
        /// <summary>
        /// The pill is built from two end circles of diameter Size.Height and a body rectangle
        /// between their centres. The right circle and a rectangle ending just before the round cap
        /// are painted in BackColorClose to form the close area. The "x" is drawn 16 pixels left of
        /// the right edge in bold.
        /// </summary>
        public virtual void Draw(Graphics g, Font f, Brush b)
        {
            if (this.DisplayObject == null)
                return;
            using (Brush b2 = new SolidBrush(this.BackColor))
            {
                g.FillEllipse(b2, this.Location.X, this.Location.Y, this.Size.Height, this.Size.Height);
                g.FillEllipse(b2, this.Location.X + (this.Size.Width - this.Size.Height), this.Location.Y, this.Size.Height, this.Size.Height);
                using (Brush b3 = new SolidBrush(this.BackColorClose))
                {
                    g.FillEllipse(b3, this.Location.X + (this.Size.Width - this.Size.Height), this.Location.Y, this.Size.Height, this.Size.Height);
                    g.FillRectangle(b2, this.Location.X + this.Size.Height / 2, this.Location.Y, this.Size.Width - this.Size.Height, this.Size.Height);
                    g.FillRectangle(b3, this.Location.X + this.Size.Width - SizeOfX, this.Location.Y, SizeOfX - (this.Size.Height/2.1f), this.Size.Height);
                }
            }
            g.DrawString(this.DisplayObject.ToDisplay(), f, b, this.Location.X + 2, this.Location.Y + VerticalPadding);
            using (Font fBold = new Font(f.FontFamily, f.Size, FontStyle.Bold))
            {
                SizeF fSizeX = g.MeasureString("x", fBold);
                float y = (fSizeX.Height - this.Size.Height)/2;
                g.DrawString("x", fBold, b, this.Location.X + this.Size.Width - 16, this.Location.Y + y);
            }
        }

    }

    /// <summary>
    /// A category box: a full-width rounded rectangle with its title in bold, followed by its tags
    /// laid out below the title.
    /// </summary>
    class DrawableCategory : DrawableTag
    {
        public List<DrawableTag> tags = new List<DrawableTag>();
        public int roundRadius = 10;
        public DrawableCategory(Color backColor, Color backColorClose)
        {
            this.BackColor = backColor;
            this.BackColorClose = backColorClose;
            this.SizeOfX = 20;
        }
        /// <summary>
        /// Each category starts on a new line at x=0, verticalPadding below the previous content.
        /// Its title takes one text line, and its tags then flow from there. The height adds the
        /// last tag's row height plus padding and spans from the top of the box to that point; the
        /// width is always maxX.
        /// </summary>
        public override void SetTagLocation(Graphics g, Font f, ref float x, ref float y, float maxX, ref float maxY, float verticalPadding, float horizontalPadding)
        {
            x = 0;
            y = y + verticalPadding;
            this.Location = new PointF(x, y);

            float savedY = y;
            float maxH = 0;
            SizeF size = g.MeasureString(this.DisplayObject.ToDisplay(), f);
            if (x + size.Width > maxX)
            {
                y = y + size.Height + verticalPadding;
                x = 0;
            }
            else
            {
                y = y + size.Height + verticalPadding;
                x = 0;
            }
            if (y > maxY)
            {
                maxY = y;
            }

            foreach (DrawableTag dt in this.tags)
            {
                dt.SetTagLocation(g, f, ref x, ref y, maxX, ref maxY, verticalPadding, horizontalPadding);
                // Keeps only the height of the last tag laid out, which sets the height of the
                // final row.
                maxH = dt.Size.Height;
            }
            y = y + maxH + verticalPadding;
            if (y > maxY)
            {
                maxY = y;
            }
            size.Width = maxX;
            size.Height = (y - savedY);
            this.Size = size;
        }
        

        /// <summary>
        /// Fills the rounded box, rounding the float bounds outward to whole pixels. The title is
        /// drawn in bold, inset by part of the corner radius, and the tags are drawn on top.
        /// </summary>
        public override void Draw(Graphics g, Font f, Brush b)
        {
            if (this.DisplayObject == null)
                return;
            using (Brush b2 = new SolidBrush(this.BackColor))
            {

                using (GraphicsPath p = GalnoBex.Drawing.RoundedRectangle.Create(new Rectangle((int)Math.Floor(this.Location.X), (int)Math.Floor(this.Location.Y), (int)Math.Ceiling(this.Size.Width), (int)Math.Ceiling(this.Size.Height)), roundRadius))
                {
                    g.FillPath(b2, p);
                }
            }
            using (Font f2 = new Font(f, FontStyle.Bold))
            {
                PointF titlePoint = new PointF(this.Location.X + roundRadius / 2, this.Location.Y + roundRadius / 4);
                g.DrawString(this.DisplayObject.ToDisplay(), f2, b, titlePoint);
            }
            foreach(DrawableTag dt in tags)
            {
                dt.Draw(g, f, b);
            }
        }
    }

    /// <summary>
    /// Sample IDisplay used by Test, showing "Test Tag " followed by its number.
    /// </summary>
    class TestDisplay : IDisplay
    {
        int value;
        public TestDisplay(int value)
        {
            this.value = value;
        }


        public string ToDisplay()
        {
            return "Test Tag " + value.ToString();
        }
    }
}
