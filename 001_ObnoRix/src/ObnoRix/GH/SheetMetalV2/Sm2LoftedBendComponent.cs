/*
 * Builds a new SM2 part from two open profile curves instead of modifying an incoming part. Both
 * curves are divided into the same number of points, and those points become the two profiles of a
 * single LoftedBendFeature. The part is then regenerated, reported and output, and the folded brep
 * is set only on success.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Hai profile hở → chuỗi mặt phẳng nối bằng bend (Lofted Bend kiểu Bent).
    /// Segments = 0 ⇒ theo đỉnh polyline hoặc 12.
    /// </summary>
    public sealed class Sm2LoftedBendComponent : Sm2Component
    {
        public Sm2LoftedBendComponent()
            : base("Lofted Bend", "SM2Loft", "Hai profile hở → chuỗi mặt phẳng nối bằng bend (Lofted Bend kiểu Bent), trải phẳng giải tích. Segments 0 = theo đỉnh polyline (hoặc 12).", "ObnoRix", "Sheet Metal") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2LoftedBendComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100028");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Profile 1", "C1", "Curve hở.", GH_ParamAccess.item);
            p.AddCurveParameter("Profile 2", "C2", "Curve hở.", GH_ParamAccess.item);
            p.AddGenericParameter("Settings", "S", "Sheet Settings.", GH_ParamAccess.item);
            p[2].Optional = true;
            p.AddIntegerParameter("Segments", "N", "Số đoạn chia mỗi profile (0 = theo đỉnh).", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Flip", "F", "Đảo phía vật liệu.", GH_ParamAccess.item, false);
            p.AddTextParameter("Name", "Nm", "Tên chi tiết.", GH_ParamAccess.item, "LoftedBend");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            Curve? c1 = null, c2 = null;
            var segments = 0;
            var flip = false;
            var name = "LoftedBend";
            // Both profiles are required; a missing or null curve ends the solve without a
            // message.
            if (!da.GetData(0, ref c1) || !da.GetData(1, ref c2) || c1 == null || c2 == null) return;
            da.GetData(3, ref segments);
            da.GetData(4, ref flip);
            da.GetData(5, ref name);

            // The Segments value is passed unchanged along with the mm scale. A null result means
            // the two curves could not be divided into matching point lists, which is reported as
            // an error.
            var div = LoftDivision.Divide(c1, c2, segments, Sm2.ToMm);
            if (div == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cần hai curve HỞ chia được cùng số đoạn.");
                return;
            }
            // The part takes its name from the Name input and its settings from optional input 2
            // through Sm2SettingsComponent.Read.
            var part = new SmPart { Name = name, Settings = Sm2SettingsComponent.Read(da, 2) };
            // The feature Id is fixed as "lb", and it is the only feature in the part.
            // FlipThickness comes directly from the Flip input.
            var feature = new LoftedBendFeature { Id = "lb", FlipThickness = flip };
            // Item1 and Item2 of the division fill Profile1 and Profile2, matching the order of C1
            // and C2.
            feature.Profile1.AddRange(div.Value.Item1);
            feature.Profile2.AddRange(div.Value.Item2);
            part.Features.Add(feature);

            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
        }
    }
}
