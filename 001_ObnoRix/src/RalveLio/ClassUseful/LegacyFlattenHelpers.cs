/*
 * Geometry helpers: copy-and-transform utilities, a linear dimension builder that creates its
 * dimension style on demand, and face selection by area used to measure a bent solid. BrepAngle
 * calls KegakiFace, which ranks the faces by area, joins the largest face with a neighbour that
 * touches it, offsets that pair both ways and keeps the smaller result. BrepAngle then compares
 * the first two faces of that result with the same face pair to derive an angle. Every transform
 * helper works on a duplicate, so the inputs are not modified.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System.Linq;

namespace RalveLio.ClassUseful
{
	internal static class LegacyFlattenHelpers
	{
		#region CSV Functions

		/// <summary>
		/// Creating the folder first keeps WriteAllText from failing on a missing directory;
		/// Encoding.UTF8 writes a byte order mark, and any existing file is overwritten.
		/// </summary>
		public static void SaveCsv(string path, string data)
		{
			var file = new System.IO.FileInfo(path);
			if (!file.Directory.Exists)
				file.Directory.Create();
			System.IO.File.WriteAllText(path, data, System.Text.Encoding.UTF8);
		}

		#endregion
		#region Move and Rotate object
		//Move brep
		public static Brep MovePlaneToPlane(Brep brep, Plane planeOriginal, Plane planeToMove)
		{
			//moving plane
			Transform xForm = Transform.PlaneToPlane(planeOriginal, planeToMove);
			//moving brep
			Brep brepMoved = brep.DuplicateBrep();
			// Only the duplicate is transformed, so the caller's brep is unchanged; the curve and
			// polyline overloads below follow the same pattern.
			brepMoved.Transform(xForm);
			return brepMoved;
		}
		//Move curve
		public static Curve MovePlaneToPlane(Curve curve, Plane planeOriginal, Plane planeToMove)
		{
			//moving plane
			Transform xForm = Transform.PlaneToPlane(planeOriginal, planeToMove);
			//moving curve
			Curve curveMoved = curve.DuplicateCurve();
			curveMoved.Transform(xForm);
			return curveMoved;
		}
		// move Polyline
		public static Polyline MovePlaneToPlane(Polyline curve, Plane planeOriginal, Plane planeToMove)
		{
			//moving plane
			Transform xForm = Transform.PlaneToPlane(planeOriginal, planeToMove);
			//moving curve
			Polyline curveMoved = curve.Duplicate();
			curveMoved.Transform(xForm);
			return curveMoved;
		}
		//rotate brep
		public static Brep RotateBrep(Brep brep, double angle, Plane plane)
		{
			// The rotation axis is the plane's Z axis through its origin, and angle is in radians;
			// DegreesToRadians converts, so 90 gives PI/2.
			Vector3d normal = plane.ZAxis;
			Point3d centroid = plane.Origin;
			//rotate plane
			Transform XRotate = Transform.Rotation(angle, normal, centroid);
			//rotate brep
			Brep brepRotated = brep.DuplicateBrep();
			brepRotated.Transform(XRotate);
			return brepRotated;
		}
		//Diment
		public static LinearDimension XLinearDimension(Point3d pt1, Point3d pt2, double offset, bool flip)
		{
			RhinoDoc doc = RhinoDoc.ActiveDoc;

			var startPoint = new Point2d(pt1.X, pt1.Y);
			var endPoint = new Point2d(pt2.X, pt2.Y);
			Point2d xPoint = Point2d.Unset;
			Point3d pPoint = Point3d.Unset;
			Plane plane = Plane.WorldXY;
			Vector3d normal = new Vector3d();
			double rotationAngle = 0;
			if (flip)
			{
				Point2d midPoint = new Point2d((startPoint.X + endPoint.X) / 2, (startPoint.Y + endPoint.Y) / 2);
				var yVector = new Vector2d(plane.XAxis.X, plane.XAxis.Y);
				// With flip, the dimension point is moved along negative world X by twenty times
				// offset, the normal becomes world Y and the rotation is a quarter turn.
				xPoint = midPoint - (yVector * (offset * 20));
				pPoint = new Point3d(xPoint.X, xPoint.Y, 0);
				normal = Plane.WorldXY.YAxis;
				rotationAngle = Math.PI / 2;
			}
			else
			{
				Point2d midPoint = new Point2d((startPoint.X + endPoint.X) / 2, (startPoint.Y + endPoint.Y) / 2);
				var yVector = new Vector2d(plane.YAxis.X, plane.YAxis.Y);
				// Without flip, the point moves along negative world Y: pt1 (0,0), pt2 (10,0) and
				// offset 1 give midpoint (5,0) and pPoint (5,-20,0).
				xPoint = midPoint - (yVector * (offset * 20));
				pPoint = new Point3d(xPoint.X, xPoint.Y, 0);
				normal = Plane.WorldXY.XAxis;
			}
			var PDimStyle = FindDimStyleByName(doc, "Dim_GH-Bake", offset);
			var dimension = LinearDimension.Create(AnnotationType.Rotated, PDimStyle, plane, normal, pt1, pt2, pPoint, rotationAngle);
			dimension.ParentDimensionStyle = FindDimStyleByName(doc, "Dim_GH-Bake", offset); ;
			return dimension;
		}
		public static DimensionStyle FindDimStyleByName(RhinoDoc doc, string dimStyleName, double offset)
		{
			// Sizes scale with offset only when the style is created; once it exists it is
			// returned as is, so later calls with another offset get the sizes from the first
			// call. For example, offset 0.5 gives text height 5, text gap 0.5 and arrow length 1.
			DimensionStyle dimStyle = doc.DimStyles.FindName(dimStyleName);
			if (dimStyle == null)
			{
				var newDimStyle = new DimensionStyle();
				newDimStyle.LengthResolution = 1;
				newDimStyle.AngleResolution = 2;
				newDimStyle.TextHeight = offset * 10;
				newDimStyle.TextGap = offset * 1;
				newDimStyle.ExtensionLineExtension = 0.0;
				newDimStyle.ExtensionLineOffset = offset * 2;
				newDimStyle.CentermarkSize = offset * 5;
				newDimStyle.ArrowType1 = DimensionStyle.ArrowType.Dot;
				newDimStyle.ArrowType2 = DimensionStyle.ArrowType.Dot;
				newDimStyle.ArrowLength = offset * 2;
				newDimStyle.LeaderArrowType = DimensionStyle.ArrowType.Dot;
				newDimStyle.LeaderArrowLength = offset * 2;
				newDimStyle.TextVerticalAlignment = TextVerticalAlignment.Bottom;
				newDimStyle.TextHorizontalAlignment = TextHorizontalAlignment.Center;
				newDimStyle.Name = dimStyleName;
				newDimStyle.Index = doc.DimStyles.Add(newDimStyle, false);
				return doc.DimStyles.FindName(dimStyleName);
			}
			else return dimStyle;
		}
		#endregion
		#region Custom Functions

		public static double DegreesToRadians(double degrees)
		{
			return (Math.PI / 180) * degrees;
		}
		public static void BrepAngle(Brep brep, int material, out double angle, out string status, out double Kegaki, out List<Vector3d> vectorOmote, out Brep brepKegaki)
		{
			// Faces come back in ascending order of area, so after Reverse index 0 is the largest
			// face; the brep needs at least three faces or the indexing throws.
			var breps = BrepSortListArea(brep.Faces);
			breps.Reverse();
			Brep brepbase = breps[0];
			Brep brepA = breps[1];
			Brep brepB = breps[2];
			List<Brep> brepJoin = new List<Brep>();
			// The second-largest face is paired with the largest only when the two intersect
			// within 0.001; otherwise the third-largest face is used.
			Rhino.Geometry.Intersect.Intersection.BrepBrep(brepbase, brepA, 0.001, out Curve[] intersettions, out Point3d[] XX);
			if (intersettions.Length != 0)
			{
				brepJoin.Add(brepbase);
				brepJoin.Add(brepA);
			}
			else
			{
				brepJoin.Add(brepbase);
				brepJoin.Add(brepB);
			}
			// KegakiFace returns an empty Brep for a non-solid input, so brep must be solid for
			// Faces[0] and Faces[1] to exist.
			brepKegaki = KegakiFace(brep, material, out double dist);
			BrepFace brepFront = brepKegaki.Faces[0];
			BrepFace brepRear = brepKegaki.Faces[1];
			Kegaki = dist;
			//get the normal of the face
			Plane normalc1 = UsefulFunctions.NormalCentroidSurface(brepFront);
			Plane normalc2 = UsefulFunctions.NormalCentroidSurface(brepRear);
			Vector3d normalDir1 = normalc1.Normal;
			Vector3d normalDir2 = normalc2.Normal;
			normalDir1.Unitize();
			normalDir2.Unitize();
			//get the closest pt
			Point3d ptDir1 = brepJoin[0].ClosestPoint(normalc1.Origin);
			Point3d ptDir2 = brepJoin[1].ClosestPoint(normalc2.Origin);
			//create the vector from normal point with c;osest pt
			Vector3d vectorDir1 = normalc1.Origin - ptDir1;
			Vector3d vectorDir2 = normalc2.Origin - ptDir2;
			vectorDir1.Unitize();
			vectorDir2.Unitize();
			//Check angel and get the status of the angle
			UsefulFunctions.TwoVectorCheck(vectorDir1, vectorDir2, out double angleCheck, out status);
			// The reported angle is 180 minus the value TwoVectorCheck returns: a check value of
			// 60 gives 120.
			angle = 180 - angleCheck;
			vectorOmote = new List<Vector3d> { vectorDir1, vectorDir2 };
		}
		public static void BrepMaxMinArea(List<Brep> breps, bool max, out Brep brepsorted, out double areasorted)
		{
			List<SortBrepWithArea> vals = new List<SortBrepWithArea>();
			foreach (Brep brep in breps)
			{
				SortBrepWithArea sort = new SortBrepWithArea();
				sort.Key = brep.GetArea();
				sort.brep = brep;
				vals.Add(sort);
			}
			// The list is ascending by area, so with max false index 0 is the smallest and with
			// max true it is the largest; an empty list throws on vals[0].
			vals.Sort();
			if (max) vals.Reverse();
			brepsorted = vals[0].brep;
			areasorted = vals[0].Key;
		}
		public static List<Brep> BrepSortListArea(BrepFaceList breps)
		{
			List<Brep> listBrep = new List<Brep>();
			List<SortBrepWithArea> vals = new List<SortBrepWithArea>();
			foreach (BrepFace brepface in breps)
			{
				// Each face is copied into its own Brep so its area can be measured and returned
				// separately; false skips copying meshes.
				Brep face = brepface.DuplicateFace(false);
				SortBrepWithArea sort = new SortBrepWithArea();
				sort.Key = face.GetArea();
				sort.brep = face;
				vals.Add(sort);
			}
			vals.Sort();
			foreach (SortBrepWithArea valueSortItem in vals)
			{
				listBrep.Add(valueSortItem.brep);
			}
			return listBrep;
		}
		public static Point3d BrepCentroid(Brep brep, out double volume)
		{
			var mass = VolumeMassProperties.Compute(brep);
			volume = mass.Volume;
			return mass.Centroid;
		}
		public static Brep KegakiFace(Brep brep, int material, out double kegaki)
		{
			var outputBrep = new Brep();
			kegaki = 0;
			// A non-solid input skips all the work and returns an empty Brep, with kegaki left at
			// 0.
			if (brep.IsSolid)
			{
				Brep mBrep = brep.DuplicateBrep();
				mBrep.Faces.ShrinkFaces();
				var edges = mBrep.DuplicateEdgeCurves().ToList();
				UsefulFunctions.CurveMaxMinLen(edges.ToList(), false, out Curve curve, out double Len);
				// The edge length from CurveMaxMinLen is rounded to one decimal before it is
				// passed to KegakiDist, so 2.96 becomes 3.
				double dist = Math.Round(Len, 1);
				double kk = UsefulFunctions.KegakiDist(material, dist);
				var breps = mBrep.Faces;
				List<SortBrepWithArea> vals = new List<SortBrepWithArea>();
				foreach (BrepFace brepface in breps)
				{
					SortBrepWithArea sort = new SortBrepWithArea();
					Brep face = brepface.DuplicateFace(false);
					var area = face.GetArea();
					sort.Key = area;
					sort.brep = face;
					vals.Add(sort);
				}
				vals.Sort();
				vals.Reverse();
				var brepbase = vals[0].brep;
				var brepA = vals[1].brep;
				var brepB = vals[2].brep;
				List<Brep> brepJoin = new List<Brep>();
				// Uses the same pairing as BrepAngle: the second-largest face if it meets the
				// largest within 0.001, otherwise the third-largest.
				Rhino.Geometry.Intersect.Intersection.BrepBrep(brepbase, brepA, 0.001, out Curve[] intersettions, out Point3d[] XX);
				if (intersettions.Length != 0)
				{
					brepJoin.Add(brepbase);
					brepJoin.Add(brepA);
				}
				else
				{
					brepJoin.Add(brepbase);
					brepJoin.Add(brepB);
				}
				var breptjoin = Brep.JoinBreps(brepJoin, 0.01);
				// The joined pair is offset by kk to each side; only the first result of each call
				// is used, and the one with the smaller area becomes the output.
				var offfset2Side = Brep.CreateOffsetBrep(breptjoin[0], kk, false, true, 0.01, out _, out _);
				var offfset1Side = Brep.CreateOffsetBrep(breptjoin[0], -kk, false, true, 0.01, out _, out _);
				BrepMaxMinArea(new List<Brep> { offfset2Side[0], offfset1Side[0] }, false, out Brep brepget, out double Area);
				outputBrep = brepget;
				kegaki = kk;
			}
			return outputBrep;
		}
		#endregion
	}
}
