/*
 * Reads an SVG file and turns each path element into a CBezierSpline, keeping any inkscape:label
 * as the spline's label. The svg element's width and height are read as the reader passes it and
 * given to every later path, so a path met before the svg element gets 0 for both. Each path's d
 * data is fed through ParseSVGData, whose M command starts construction, and is finished with
 * EndConstruction before the spline is stored. The result is sorted with the most sections first.
 */
using System.Xml;

namespace Framework
{
	public static class CBezierSplineLoader
	{
		////////////////////////////////////////////////////////////////////////////////
		// public
		////////////////////////////////////////////////////////////////////////////////
		public static CArray<CBezierSpline> LoadSVG(string fileName)
		{
			CArray<CBezierSpline> splines = new CArray<CBezierSpline>();

			XmlTextReader reader = new XmlTextReader(fileName);
			// With no resolver the reader does not fetch external resources such as a DTD.
			reader.XmlResolver = null;

			int width = 0;
			int height = 0;

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						if (reader.Name == "svg")
						{
							// XmlConvert.ToInt32 throws unless the attribute is a plain integer,
							// so values with units or a missing attribute fail the whole load.
							width = XmlConvert.ToInt32(reader.GetAttribute("width"));
							height = XmlConvert.ToInt32(reader.GetAttribute("height"));
						}
						else if (reader.Name == "path")
						{
							CBezierSpline spline = new CBezierSpline(width, height);
							string data = reader.GetAttribute("d");
							ParseSVGData(data, spline, width, height);
							spline.EndConstruction();

							// Save label
							string label = reader.GetAttribute("inkscape:label");
							if (!string.IsNullOrEmpty(label))
							{
								spline.SetLabel(label);
							}

							splines.Add(spline);
						}
					break;
				}
			}

			reader.Close();
			
			// Sort splines by number of nodes
			splines.Sort(CompareSpline);

			return splines;
		}

		////////////////////////////////////////////////////////////////////////////////
		// private
		////////////////////////////////////////////////////////////////////////////////
		static void ParseSVGData(string data, CBezierSpline spline, int width, int height)
		{
			// Splitting on both commas and spaces turns "M 10,20" into M, 10, 20. Empty tokens
			// from repeated separators, and any other command letter, fall through the switch
			// unmatched, so only absolute uppercase M, L and C are understood.
			string[] tokens = data.Split(',', ' ');
			int i = 0;
			while (i < tokens.Length)
			{
				string command = tokens[i++];
				switch (command)
				{
					case "M":
					{
						// Point
						float x = XmlConvert.ToSingle(tokens[i++]);
						float y = XmlConvert.ToSingle(tokens[i++]);
						// SVG x and y are mirrored onto the XZ plane with Y at zero; with width
						// 100 and height 50, the point (10,20) becomes (90,0,30).
						spline.BeginConstruction(width - x, 0, height - y);
					}
					break;
					
					case "L":
					{
						// Point
						float x = XmlConvert.ToSingle(tokens[i++]);
						float y = XmlConvert.ToSingle(tokens[i++]);
						spline.AddLine(new TVector3(width - x, 0, height - y));
					}
					break;
					
					case "C":
					{
						// Control point 1
						float x1 = XmlConvert.ToSingle(tokens[i++]);
						float y1 = XmlConvert.ToSingle(tokens[i++]);
						// Control point 2
						float x2 = XmlConvert.ToSingle(tokens[i++]);
						float y2 = XmlConvert.ToSingle(tokens[i++]);
						// End point
						float x3 = XmlConvert.ToSingle(tokens[i++]);
						float y3 = XmlConvert.ToSingle(tokens[i++]);
						spline.AddCurve(new TVector3(width - x1, 0, height - y1), 
										new TVector3(width - x2, 0, height - y2), 
										new TVector3(width - x3, 0, height - y3));
					}
					break;
				}
			}
		}
		
		////////////////////////////////////////////////////////////////////////////////
		
		static int CompareSpline(CBezierSpline spline1, CBezierSpline spline2)
		{
			// Subtracts in reverse order so that splines with more sections sort first.
			return spline2.GetSectionCount() - spline1.GetSectionCount();
		}
	}
}
