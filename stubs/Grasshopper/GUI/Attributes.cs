// Stand-in for the Grasshopper SDK: attributes and canvas (IGH_Attributes, GH_ComponentAttributes, GH_Canvas, GH_Capsule ...); there is no canvas window here.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }

        /// <summary>Sets the bounds around the pivot; the real size comes from the canvas, which is not here.</summary>
        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 100f, 60f);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component component) : base(component) { }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param param) : base(param) { }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation)
        {
            Button = button;
            CanvasLocation = canvasLocation;
        }

        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel
    {
        First,
        Groups,
        Wires,
        Objects,
        Overlay,
        Last
    }

    public enum GH_ObjectResponse
    {
        Ignore,
        Capture,
        Release,
        Handled
    }

    public enum GH_Palette
    {
        Normal,
        Hidden,
        Locked,
        Warning,
        Error,
        Black,
        White,
        Grey,
        Pink,
        Brown,
        Blue,
        Transparent
    }

    /// <summary>The editor canvas; it does not exist here, so nothing is ever painted on it.</summary>
    public class GH_Canvas
    {
        public void Refresh() { }
    }

    /// <summary>A rounded box with text, drawn with plain System.Drawing.</summary>
    public sealed class GH_Capsule : IDisposable
    {
        private readonly RectangleF _box;
        private readonly RectangleF _textBox;
        private readonly GH_Palette _palette;
        private readonly string _text;

        private GH_Capsule(RectangleF box, RectangleF textBox, GH_Palette palette, string text)
        {
            _box = box;
            _textBox = textBox;
            _palette = palette;
            _text = text;
        }

        /// <summary>
        /// The radius and highlight arguments are ignored, and Render draws a square-cornered, flat
        /// box, whereas Grasshopper's capsule is rounded by the radius and shaded by the highlight.
        /// </summary>
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, int radius, int highlight) =>
            new GH_Capsule(box, textbox, palette, text);

        public void Render(Graphics graphics, bool selected, bool locked, bool hidden)
        {
            var fill = locked ? Color.Gray : _palette == GH_Palette.Black ? Color.Black : _palette == GH_Palette.Grey ? Color.DarkGray : Color.WhiteSmoke;
            using var brush = new SolidBrush(fill);
            using var pen = new Pen(selected ? Color.Green : Color.Black);
            using var textBrush = new SolidBrush(fill.GetBrightness() < 0.5f ? Color.White : Color.Black);
            graphics.FillRectangle(brush, _box);
            graphics.DrawRectangle(pen, _box.X, _box.Y, _box.Width, _box.Height);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(_text ?? "", SystemFonts.DefaultFont, textBrush, _textBox, format);
        }

        public void Dispose() { }
    }
}
