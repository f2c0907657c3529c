/*
 * Loads named colors from an XML file into a dictionary and hands back the color stored under a
 * given key.
 */
using Microsoft.Xna.Framework.GamerServices;
using Framework;

public class CColorDatabase : CXmlFile
{
    public struct TRecord
    {
        public TColor mColor;
    }

    private CDictionary<string, TRecord> mDB;

    public CColorDatabase(string fileName)
        : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }

    public void Read()
    {
        Read("Color");
    }

    protected override void OnReadNode()
    {
        TRecord rec;

        rec = new TRecord();

        // Each node read becomes one entry: its Key attribute names it and its RGB attribute gives
        // the color.
        string key = GetStringAttrib("Key");
        rec.mColor = GetColorAttrib("RGB");
        mDB.Add(key, rec);
    }

    public TColor GetColor(string key)
    {
        TRecord rec;

        mDB.Get(key, out rec);

        return rec.mColor;
    }
}
