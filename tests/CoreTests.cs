/*
 * Tests of the framework core: SVG spline loading and canvas scaling, angle wrapping, and colour
 * parsing through a small CXmlFile subclass. The assembly attribute below stops xUnit from running
 * tests in parallel.
 */
using System.IO;
using Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    // Reads one colour attribute through CXmlFile's own parser.
    class CColorFile : CXmlFile
    {
        public TColor mColor;
        /// <summary>
        /// Read runs inside the constructor, so mColor is filled in as soon as the object exists.
        /// </summary>
        public CColorFile(string fileName) : base(fileName) { Read("Color"); }
        protected override void OnReadNode() { mColor = GetColorAttrib("Value"); }
    }

    static TColor ReadColor(string value)
    {
        string file = Path.GetTempFileName();
        // One Color element under a root, so exactly one colour is read.
        File.WriteAllText(file, "<Colors><Color Value=\"" + value + "\"/></Colors>");
        return new CColorFile(file).mColor;
    }

    [Fact]
    public void SplineLoaderReadsAnAbsoluteSvgPathMirroredIntoXZ()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file,
            "<svg width=\"100\" height=\"200\">" +
            "<path d=\"M 10,20 L 10,120 C 10,150 40,180 70,180\" inkscape:label=\"track\" xmlns:inkscape=\"x\"/>" +
            "<path d=\"M 0,0 L 5,5\"/></svg>");

        CArray<CBezierSpline> splines = CBezierSplineLoader.LoadSVG(file);

        // Sorted by section count, most first.
        Assert.Equal(2, splines.Size());
        CBezierSpline track = splines[0];
        Assert.Equal(2, track.GetSectionCount());
        Assert.Equal("track", track.GetLabel());
        Assert.False(track.SectionIsCurve(0));
        Assert.True(track.SectionIsCurve(1));
        TVector3 start = track.GetStartPoint();
        // The SVG start (10,20) on a 100 by 200 canvas is expected at x = 100 - 10 = 90 and z =
        // 200 - 20 = 180.
        Assert.Equal(90f, start.mX, 3);
        Assert.Equal(180f, start.mZ, 3);
        // The first section is the line from (10,20) to (10,120), so its length is 100.
        Assert.Equal(100f, track.GetSectionLength(0), 3);

        // Scaled to a canvas and then to another, it has the last one's size.
        track.ScaleTo(200, 400);
        track.ScaleTo(50, 100);
        // The expected 50 is 100 scaled by 50/100, measured from the original canvas; chaining
        // both scales, 100 × 2 × 0.25, also gives 50.
        Assert.Equal(50f, track.GetSectionLength(0), 3);
    }

    [Fact]
    public void AnglesWrapIntoOneTurnAndReadBackSigned()
    {
        Assert.Equal(10f, new TAngle(370f).ToDegrees(true), 3);
        Assert.Equal(270f, new TAngle(-90f).ToDegrees(true), 3);
        Assert.Equal(-90f, new TAngle(-90f).ToDegrees(false), 3);
        // From 10° to 350° the short way is back across zero, -20°, not +340°.
        Assert.Equal(-20f, TAngle.GetShortestDistance(new TAngle(10f), new TAngle(350f)).ToDegrees(false), 3);
        // The heading of a direction is the angle it came from.
        Assert.Equal(120f, new TAngle(120f).GetDirectionXZ().GetAngleXZ().ToDegrees(true), 3);
    }

    [Fact]
    public void ColourAttributesAreBytesClampedIntoUnitRange()
    {
        TColor c = ReadColor("255,128,0");
        Assert.Equal(1f, c.GetRed(), 3);
        Assert.Equal(128f / 255f, c.GetGreen(), 3);
        Assert.Equal(0f, c.GetBlue(), 3);
        Assert.Equal(1f, c.GetAlpha(), 3);
        // An alpha byte of 300 is clamped to 1.
        Assert.Equal(1f, ReadColor("0,0,0,300").GetAlpha(), 3);
        // Fewer than three parts gives opaque black.
        TColor black = ReadColor("12,34");
        Assert.Equal(0f, black.GetRed());
        Assert.Equal(1f, black.GetAlpha());
    }
}
